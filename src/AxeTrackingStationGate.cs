/*
 * Blocks facility upgrades behind tech nodes. The gate tables are read lazily from every
 * AXEBUILDINGTECHS config node. Two postfixes on KSCFacilityContextMenu grey out the upgrade
 * button and relabel it when the building's next level needs unresearched tech. A prefix on the
 * upgrade input refuses the purchase and posts a message. All three paths go through BlockingTech,
 * which finds the menu's building, looks up the level after its current one and checks that node's
 * research state.
 */
using System.Collections.Generic;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace RPAxe
{
    // Facility tech gates: a building's next level listed in the AXEBUILDINGTECHS
    // tables can only be bought once its tech node is researched.
    [HarmonyPatch(typeof(KSCFacilityContextMenu))]
    internal static class AxeTrackingStationGate
    {
        // building id → { target facility level → tech node a save must hold }
        private static Dictionary<string, Dictionary<int, string>> _gates;

        // Reads the AXEBUILDINGTECHS tables on first use.
        private static void EnsureLoaded()
        {
            // The dictionary is assigned before it is filled, so a load that finds no tables is
            // not retried on later calls.
            if (_gates != null) return;
            _gates = new Dictionary<string, Dictionary<int, string>>();
            foreach (ConfigNode waypoint in GameDatabase.Instance.GetConfigNodes("AXEBUILDINGTECHS"))
            {
                foreach (ConfigNode building in waypoint.nodes)
                {
                    // A child node named TrackingStation becomes the key
                    // "SpaceCenter/TrackingStation", matching facility ids. Tables for the same
                    // building in several AXEBUILDINGTECHS nodes are merged, and a later value for
                    // the same level overwrites an earlier one.
                    string id = "SpaceCenter/" + building.name;
                    if (!_gates.TryGetValue(id, out var steps))
                        _gates[id] = steps = new Dictionary<int, string>();
                    foreach (ConfigNode.Value step in building.values)
                    {
                        // Values whose name is not an integer level are ignored.
                        if (!int.TryParse(step.name, out int level)) continue;
                        steps[level] = step.value;
                    }
                }
            }
            // A missing table leaves every gate off — log it once so it's visible.
            if (_gates.Count == 0)
                Debug.LogWarning("[AXE][DSN] no AXEBUILDINGTECHS found -- facility tech gates are NOT active. "
                               + "Expected design/Tree/AxeFacilityGates.cfg to supply them.");
        }

        // The building a management menu belongs to.
        private static Upgradeables.UpgradeableFacility FacilityOf(KSCFacilityContextMenu menu)
        {
            // the menu keeps its building in the field `host`
            SpaceCenterBuilding host = Traverse.Create(menu).Field("host").GetValue<SpaceCenterBuilding>();
            return (host != null) ? host.Facility : null;
        }

        // The unresearched tech a building's next level is waiting on, or null.
        private static string BlockingTech(Upgradeables.UpgradeableFacility fac)
        {
            if (fac == null) return null;
            EnsureLoaded();
            if (!_gates.TryGetValue(fac.id, out var steps)) return null;
            // The lookup uses the next level. A building at level 1 checks the entry for 2. Any
            // state other than Available counts as blocking, and a missing entry means no gate.
            if (!steps.TryGetValue(fac.FacilityLevel + 1, out string node)) return null;
            return ResearchAndDevelopment.GetTechnologyState(node) != RDTech.State.Available
                ? node : null;
        }

        private static string TitleOf(string node)
        {
            string title = ResearchAndDevelopment.GetTechnologyTitle(node);
            // Falls back to the raw node id when the tree has no title for it.
            return string.IsNullOrEmpty(title) ? node : title;
        }

        // Gate tables loaded, and the Tracking Station's current gate.
        internal static string SelfTestReport()
        {
            EnsureLoaded();
            int gates = _gates.Count;
            // tsSteps counts the gated levels listed for the Tracking Station, or 0 when it has no
            // table.
            int ts = _gates.TryGetValue("SpaceCenter/TrackingStation", out var steps)
                ? steps.Count : 0;
            Upgradeables.UpgradeableFacility tsFac = null;
            foreach (var f in Object.FindObjectsOfType<Upgradeables.UpgradeableFacility>())
            {
                if (f != null && f.id == "SpaceCenter/TrackingStation") { tsFac = f; break; }
            }
            if (tsFac == null) return "gateTables=" + gates + " tsSteps=" + ts + " — TrackingStation facility NOT FOUND";
            string next    = BlockingTech(tsFac);
            string nextStr = next == null
                ? "none(allowed)"
                : next + " [" + TitleOf(next) + "]";
            return "gateTables=" + gates + " tsSteps=" + ts
                 + " maxLevel=" + tsFac.MaxLevel + " curLevel=" + tsFac.FacilityLevel
                 + " nextGate=" + nextStr;
        }

        [HarmonyPostfix]
        [HarmonyPatch("CreateWindowContent")]
        internal static void Post_CreateWindowContent(KSCFacilityContextMenu __instance)
        {
            // Runs after the window is built, so the stock button state is overridden rather than
            // set first.
            ApplyGate(__instance);
        }

        // An open menu is refreshed on facility value changes too.
        [HarmonyPostfix]
        [HarmonyPatch("OnFacilityValuesModified")]
        internal static void Post_OnFacilityValuesModified(KSCFacilityContextMenu __instance)
        {
            ApplyGate(__instance);
        }

        // Grey out the upgrade button and label it with the tech it needs.
        private static void ApplyGate(KSCFacilityContextMenu menu)
        {
            try
            {
                string blocking = BlockingTech(FacilityOf(menu));
                if (blocking == null) return;       // ungated, or already researched

                // The button and label are reached by field name through Traverse. A missing field
                // yields null and is skipped.
                Button button = Traverse.Create(menu).Field("UpgradeButton").GetValue<Button>();
                if (button != null) button.interactable = false;

                // The label's type is not named here. Its text property is set through Traverse,
                // so any label type that has a text property works.
                object label = Traverse.Create(menu).Field("UpgradeButtonText").GetValue();
                if (label != null)
                    Traverse.Create(label).Property("text")
                            .SetValue("<color=#ff9900>Requires: " + TitleOf(blocking) + "</color>");
            }
            catch (System.Exception ex)
            {
                // Never let a failing gate take the whole menu down with it.
                Debug.LogError("[AXE] tracking-gate draw: " + ex);
            }
        }

        // The lock is also enforced on the input itself, not just the greyed button.
        [HarmonyPrefix]
        [HarmonyPatch("OnUpgradeButtonInput")]
        internal static bool Pre_OnUpgradeButtonInput(KSCFacilityContextMenu __instance)
        {
            try
            {
                string blocking = BlockingTech(FacilityOf(__instance));
                // Returning true lets the stock upgrade go ahead, and returning false skips it
                // after a five-second message.
                if (blocking == null) return true;
                ScreenMessages.PostScreenMessage(
                    "Tracking Station upgrade requires researching " + TitleOf(blocking) + ".",
                    5f, ScreenMessageStyle.UPPER_LEFT);
                return false;
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[AXE] tracking-gate input: " + ex);
                // An error inside the check lets the stock handler run.
                return true;
            }
        }
    }
}
