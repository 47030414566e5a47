/*
 * Prices every saved craft in the editor and writes a per-part CSV. The nested editor driver is
 * the entry point: on editor start it checks the config and the request flag, waits, writes
 * placeholder thumbnails for the craft FindCraft returns, then calls Run. Run lists the craft
 * again, sorts them, and hands each path, together with one shared StringBuilder, to PriceOne.
 * PriceOne loads the ship, appends one row per part, logs the totals against the stock figures and
 * destroys the loaded parts. After Run, the driver waits some frames, deletes only the thumbnails
 * it seeded, and may quit the game.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

// Batch craft pricer.
//
// Loads every saved .craft and prices it part by part:
//
//   baseCost    = part.partInfo.cost
//   moduleCost  = part.GetModuleCosts(baseCost)
//   resourceFull= part.Resources.Sum over resources:
//                   r.maxAmount * info.unitCost               (full tanks)
//   resourceNow = part.Resources.Sum over resources:
//                   r.amount   * info.unitCost                 (the part's loaded amount)
//
//   dryCost     = baseCost + moduleCost - resourceFull
//   fuelCost    = resourceNow
//   totalCost   = dryCost + fuelCost
//
// Each part becomes one CSV row, and each craft's totals are logged beside the stock
// ShipConstruct.GetShipCosts() figures as a cross-check.
//
// The sweep runs in the editor scene, since loading a craft builds real Part objects.
// It covers saves/*/Ships/VAB and saves/*/Ships/SPH, skipping the autotest's own save.

namespace RPAxe.AutoTest
{
    internal static class AxeCraftPricer
    {
        // Set once the editor scene is ready for the sweep; the editor driver runs only then.
        public static bool EditorPhaseRequested { get; private set; }

        // Requests the sweep for the next editor scene.
        public static void RequestEditorPhase() => EditorPhaseRequested = true;

        const string ReportName = "craft-prices.csv";

        // ---- thumbnail seeding ---------------------------------------------
        // A blank placeholder PNG, written for craft that have no thumbnail yet.
        const string BlankThumbPng =
            "iVBORw0KGgoAAAANSUhEUgAAAQAAAAEACAYAAABccqhmAAABFUlEQVR42u3BMQEAAADCoPVP7WsIoAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAeAMBPAAB2ClDBAAAAABJRU5ErkJggg==";

        static string ReportPath
        {
            // The report goes under GameData/RP-AXE/Plugins/PluginData below the game root, and
            // File.WriteAllText overwrites it on each sweep that gets that far.
            get { return Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/RP-AXE/Plugins/PluginData"), ReportName); }
        }

        // Thumbnail location for a craft: Ships/@thumbs/<VAB|SPH>/<craft name>.png.
        static string ThumbPathFor(string craftPath)
        {
            // Backslashes are normalised first so Windows paths match; any path with an /SPH/
            // segment counts as SPH and everything else as VAB. Thumbnails sit under the root
            // Ships/@thumbs rather than inside the save, so same-named craft of one facility in
            // two saves share one thumbnail path.
            string type = craftPath.Replace('\\', '/').Contains("/SPH/") ? "SPH" : "VAB";
            return Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "Ships/@thumbs/" + type),
                                Path.GetFileNameWithoutExtension(craftPath) + ".png");
        }

        // Writes a placeholder thumbnail for every craft this sweep is about to load and
        // then destroy, so the game finds a file instead of rendering one.
        //
        // Files that already exist are left alone. RemoveSeededThumbnails deletes only
        // what this method created.
        static List<string> SeedThumbnails(List<string> craft)
        {
            var seeded = new List<string>();
            // The PNG bytes are decoded once and reused for every file written.
            byte[] png = Convert.FromBase64String(BlankThumbPng);
            foreach (string path in craft)
            {
                string thumb = ThumbPathFor(path);
                if (File.Exists(thumb)) continue;
                try
                {
                    string dir = Path.GetDirectoryName(thumb);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllBytes(thumb, png);
                    // A path is recorded only after a successful write, so a failed seed is
                    // neither counted nor later deleted.
                    seeded.Add(thumb);
                }
                catch (Exception e)
                {
                    // A missing placeholder does not change any priced value.
                    Debug.LogWarning("[AXE][Price] could not seed thumbnail " + thumb + ": " + e.Message);
                }
            }
            if (seeded.Count > 0)
                Debug.Log("[AXE][Price] seeded " + seeded.Count + " placeholder thumbnail(s) to keep KSP's "
                          + "LoadThumbnail coroutine from rendering craft this sweep destroys.");
            return seeded;
        }

        static void RemoveSeededThumbnails(List<string> seeded)
        {
            int removed = 0;
            foreach (string thumb in seeded)
            {
                // The Exists check means a file that is already gone neither throws nor counts, so
                // removed reflects actual deletions.
                try { if (File.Exists(thumb)) { File.Delete(thumb); removed++; } }
                catch (Exception e)
                {
                    Debug.LogWarning("[AXE][Price] could not remove seeded thumbnail " + thumb + ": " + e.Message);
                }
            }
            if (removed > 0)
                Debug.Log("[AXE][Price] removed " + removed + " placeholder thumbnail(s).");
        }

        static List<string> FindCraft()
        {
            var found = new List<string>();
            string saves = Path.Combine(KSPUtil.ApplicationRootPath, "saves");
            // With no saves directory the list is empty; Run then warns and stops, and the driver
            // seeds nothing.
            if (!Directory.Exists(saves)) return found;

            // Only direct children of saves are treated as saves, the save-name match ignores
            // case, and only top-level .craft files in each facility folder are listed.
            foreach (string saveDir in Directory.GetDirectories(saves))
            {
                // The autotest's own save is not priced.
                if (string.Equals(Path.GetFileName(saveDir), AutoTestConfig.SaveName,
                                  StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (string sub in new[] { "Ships/VAB", "Ships/SPH" })
                {
                    string d = Path.Combine(saveDir, sub);
                    if (Directory.Exists(d))
                        found.AddRange(Directory.GetFiles(d, "*.craft", SearchOption.TopDirectoryOnly));
                }
            }
            return found;
        }

        // Returns null on success, or a short reason string on failure.
        static string PriceOne(string path, StringBuilder csv)
        {
            // ship is declared outside the try so that finally can destroy whatever LoadShip
            // built, even when pricing throws partway through.
            ShipConstruct ship = null;
            try
            {
                ship = ShipConstruction.LoadShip(path);
                // A null or empty load returns a reason at once; finally still runs on whatever
                // was loaded.
                if (ship == null || ship.Parts == null || ship.Parts.Count == 0)
                    return "load returned no parts";

                string norm = path.Replace('\\', '/');
                string type = norm.Contains("/SPH/") ? "SPH" : "VAB";

                // craft identity: <save>/<name>, or <name> outside a save
                string save = "";
                // Example: for .../saves/Career1/Ships/VAB/Rocket.craft, rest is
                // Career1/Ships/VAB/Rocket.craft, slash is 7, save is Career1 and craftId is
                // Career1/Rocket.
                int si = norm.IndexOf("/saves/", StringComparison.OrdinalIgnoreCase);
                if (si >= 0)
                {
                    string rest = norm.Substring(si + "/saves/".Length);
                    int slash = rest.IndexOf('/');
                    if (slash > 0) save = rest.Substring(0, slash);
                }
                string craftId = string.IsNullOrEmpty(save)
                    ? Path.GetFileNameWithoutExtension(path)
                    : save + "/" + Path.GetFileNameWithoutExtension(path);

                double dryTotal = 0d, fuelTotal = 0d, massTonsTotal = 0d;
                foreach (Part p in ship.Parts)
                {
                    // Skipped parts add nothing to the totals and get no row, but they are still
                    // counted in the parts= figure logged below, which uses ship.Parts.Count.
                    if (p == null || p.partInfo == null) continue;

                    float baseCost = p.partInfo.cost;
                    float moduleCost = 0f;
                    // If GetModuleCosts throws, moduleCost stays 0, so the row is still written
                    // with the base cost alone.
                    try { moduleCost = p.GetModuleCosts(baseCost, ModifierStagingSituation.DEFAULT); }
                    catch (Exception ex) { Debug.LogWarning("[AXE][Price] GetModuleCosts threw for " + p.partInfo.name + ": " + ex.Message); }

                    double resourceFull = 0d, resourceNow = 0d;
                    if (p.Resources != null)
                    {
                        foreach (PartResource r in p.Resources)
                        {
                            if (r == null || r.info == null) continue;
                            resourceFull += r.maxAmount * r.info.unitCost;
                            resourceNow += r.amount * r.info.unitCost;
                        }
                    }

                    // Example: cost 1000, no module cost, tanks worth 600 when full and loaded
                    // half full gives dry 400, fuel 300 and total 700.
                    double dry = baseCost + moduleCost - resourceFull;
                    double fuel = resourceNow;
                    // Dry mass beside the prices; falls back to the part's own mass.
                    double massTons = 0d;
                    try { massTons = AxeControlLockerUtils.PartDryMassTons(p); }
                    catch { massTons = p.mass; }
                    dryTotal += dry;
                    fuelTotal += fuel;
                    massTonsTotal += massTons;

                    // Eleven fields, in the same order as the header Run writes. Text goes through
                    // Csv because names and titles may hold commas or quotes, and numbers go
                    // through Num.
                    csv.Append(Csv(craftId)).Append(',').Append(Csv(type)).Append(',')
                       .Append(Csv(p.partInfo.name)).Append(',').Append(Csv(p.partInfo.title)).Append(',')
                       .Append(Num(baseCost)).Append(',').Append(Num(moduleCost)).Append(',')
                       .Append(Num(resourceFull)).Append(',').Append(Num(dry)).Append(',')
                       .Append(Num(fuel)).Append(',').Append(Num(dry + fuel)).Append(',')
                       .Append(Num(massTons)).Append('\n');
                }

                // Cross-check against the stock aggregate so a miscopy of the arithmetic
                // is caught here rather than published.
                float stockDry = 0f, stockFuel = 0f;
                bool haveStock = false;
                // haveStock separates a throwing call from one that legitimately returns zero
                // costs.
                try { ship.GetShipCosts(out stockDry, out stockFuel); haveStock = true; }
                catch (Exception ex) { Debug.LogWarning("[AXE][Price] GetShipCosts unavailable: " + ex.Message); }

                // Each side may differ by up to 1. For example, stock dry 12000.4 against a summed
                // 12001.2 differs by 0.8 and counts as a match.
                string check = haveStock
                    ? string.Format(CultureInfo.InvariantCulture, " | stock dry={0:N0} fuel={1:N0}{2}",
                          stockDry, stockFuel,
                          (Math.Abs(stockDry - dryTotal) > 1.0 || Math.Abs(stockFuel - fuelTotal) > 1.0)
                              ? "  <== MISMATCH" : "  (match)")
                    : " | stock cross-check unavailable";

                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[AXE][Price] {0} [{1}] parts={2} dry={3:N0} fuel={4:N0} total={5:N0} mass={6:N2}t{7}",
                    craftId, type, ship.Parts.Count, dryTotal, fuelTotal, dryTotal + fuelTotal,
                    massTonsTotal, check));
                // null tells Run that this craft priced successfully.
                return null;
            }
            catch (Exception ex)
            {
                // The exception message becomes the failure reason; rows appended for this craft
                // before the throw stay in csv.
                return ex.Message;
            }
            finally
            {
                // Leave no constructed parts behind.
                if (ship != null && ship.Parts != null)
                {
                    // UnityEngine.Object.Destroy takes effect at the end of the frame, so the
                    // objects are gone only after PriceOne returns.
                    foreach (Part p in ship.Parts)
                        if (p != null) UnityEngine.Object.Destroy(p.gameObject);
                    // Clearing the list drops the ship's references to the destroyed parts.
                    ship.Parts.Clear();
                }
            }
        }

        public static void Run()
        {
            var craft = FindCraft();
            // Returning here writes no report, so any earlier report file is left as it was.
            if (craft.Count == 0)
            {
                Debug.LogWarning("[AXE][Price] no .craft files found under saves/*/Ships.");
                return;
            }
            Debug.Log("[AXE][Price] pricing " + craft.Count + " craft...");

            // One builder collects every craft's rows, and the file is written once after the
            // loop.
            var csv = new StringBuilder();
            csv.Append("craft,facility,part,title,baseCost,moduleCost,resourceAtFull,dryCost,fuelCost,totalCost,massT\n");

            int done = 0;
            // Sorting by full path groups rows by save, then facility (SPH before VAB), then craft
            // name.
            foreach (string path in craft.OrderBy(p => p))
            {
                string err = PriceOne(path, csv);
                if (err == null) done++;
                else Debug.LogWarning("[AXE][Price] FAILED " + Path.GetFileName(path) + ": " + err);
            }

            try
            {
                string outDir = Path.GetDirectoryName(ReportPath);
                if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
                File.WriteAllText(ReportPath, csv.ToString());
                // done counts only craft whose PriceOne returned null.
                Debug.Log("[AXE][Price] wrote " + done + "/" + craft.Count + " craft to " + ReportPath);
            }
            catch (Exception ex)
            {
                Debug.LogError("[AXE][Price] could not write report: " + ex);
            }
        }

        static string Num(double d)
        {
            // Up to four decimals, no grouping and a dot separator, for example 1234.56789 becomes
            // 1234.5679 and 400.0 becomes 400.
            return d.ToString("0.####", CultureInfo.InvariantCulture);
        }

        static string Csv(string s)
        {
            // Null and empty both become an empty field.
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOfAny(new[] { ',', '"', '\n' }) < 0) return s;
            // Quoting with doubled inner quotes follows common CSV practice: Tank, "Big" becomes
            // "Tank, ""Big""".
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        // Editor-scene driver: runs the sweep when autotesting is enabled and the sweep was requested.
        [KSPAddon(KSPAddon.Startup.EditorAny, false)]
        public class AxeCraftPricerEditorDriver : MonoBehaviour
        {
            void Start()
            {
                // The config is loaded before Enabled is read. With either check false the driver
                // does nothing for this editor scene; a sweep that starts takes the request, so a
                // later editor scene does not sweep again.
                AutoTestConfig.EnsureLoaded();
                if (!AutoTestConfig.Enabled || !EditorPhaseRequested) return;
                EditorPhaseRequested = false;
                StartCoroutine(RunRoutine());
            }

            private IEnumerator RunRoutine()
            {
                // Let the editor settle first.
                yield return AutoTestUtil.Dwell(Math.Max(2f, AutoTestConfig.SettleSeconds));

                // The placeholders must exist before any craft is loaded.
                List<string> seeded = AxeCraftPricer.SeedThumbnails(AxeCraftPricer.FindCraft());

                // Catching here keeps the coroutine going, so the seeded thumbnails are still
                // removed and the quit step still runs when the sweep throws.
                try { AxeCraftPricer.Run(); }
                catch (Exception ex) { Debug.LogError("[AXE][Price] sweep threw: " + ex); }

                // Give any deferred thumbnail coroutine a few frames before the
                // placeholders are removed.
                for (int i = 0; i < 30; i++) yield return null;
                // Only paths this run seeded are passed in, so thumbnails that existed before are
                // untouched.
                AxeCraftPricer.RemoveSeededThumbnails(seeded);

                // With QuitWhenDone off, the game stays in the editor after the sweep.
                if (AutoTestConfig.QuitWhenDone)
                {
                    Debug.Log("[AXE][Price] done; quitting KSP in " + AutoTestConfig.QuitDelaySeconds + "s...");
                    yield return AutoTestUtil.Dwell(AutoTestConfig.QuitDelaySeconds);
                    AutoTestUtil.HardQuit();
                }
            }
        }
    }
}
