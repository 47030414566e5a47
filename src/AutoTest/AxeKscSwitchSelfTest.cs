/*
 * Drives an automated check, run from the Tracking Station scene, that switching the active launch
 * site through the KSCSwitcher plugin takes effect downstream. The plugin is reached only through
 * reflection: Bind looks up its site manager, switch method and LastKSC members once and caches
 * them in static fields, and every later step reads those fields. A MonoBehaviour driver starts a
 * coroutine at most once while the process runs. That coroutine settles, switches the site,
 * rereads the active site, looks for a CommNetHome near the target coordinates, probes what
 * LastKSC would save, asks the game to save and logs a combined result, then optionally quits the
 * game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RPAxe.AutoTest
{
    // AXE-side downstream verifier for the KSCSwitcher free-switch mechanism.
    //
    // From the Tracking Station it asks KSCSwitcher to switch KSC site via
    // KSCSwitcher.SetSiteAndResetCamera(site, powerSave:false), the same call the
    // button makes. It switches between "fr_kourou" and "us_cape_canaveral" and then checks:
    //      (1) the active site (lastSite ?? defaultSite) changed to the target;
    //      (2) a CommNetHome ground station sits at the target site's coordinates;
    //      (3) regexKSP.LastKSC.OnSave writes the target as "LastLaunchSite".
    // It ends by requesting SaveGame("persistent", ...).
    internal static class AxeKscSwitchSelfTest
    {
        /// <summary>
        /// Created each time the Tracking Station loads because once is false; the static guards in
        /// Start decide whether it does anything.
        /// </summary>
        [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
        public class AxeKscSwitchTSDriver : MonoBehaviour
        {
            /// <summary>
            /// Guards run in order: config loaded and enabled, phase requested through
            /// RequestTrackingStationPhase, not already run, and a game loaded. _tsDone is set
            /// before the coroutine starts, so a driver created on a later Tracking Station visit
            /// skips the test.
            /// </summary>
            void Start()
            {
                AutoTestConfig.EnsureLoaded();
                if (!AutoTestConfig.Enabled) return;
                if (!AxeKscSwitchSelfTest.TrackingStationPhaseRequested) return;
                if (AxeKscSwitchSelfTest._tsDone) return;
                if (HighLogic.CurrentGame == null) return;
                AxeKscSwitchSelfTest._tsDone = true;
                StartCoroutine(Sequence());
            }

            /// <summary>
            /// Waits the configured settle time, then yields the test coroutine so Unity runs it to
            /// completion inside this one before the optional delayed hard quit.
            /// </summary>
            IEnumerator Sequence()
            {
                yield return AutoTestUtil.Dwell(AutoTestConfig.SettleSeconds);
                yield return AxeKscSwitchSelfTest.RunTrackingStation();
                if (AutoTestConfig.QuitWhenDone)
                {
                    Debug.Log("[AXE][AutoTest][KSC] test finished; quitting KSP in "
                        + AutoTestConfig.QuitDelaySeconds + "s...");
                    yield return AutoTestUtil.Dwell(AutoTestConfig.QuitDelaySeconds);
                    AutoTestUtil.HardQuit();
                }
            }
        }

        const string Tag = "[AXE][AutoTest][KSC] ";
        /// <summary>
        /// Set by RequestTrackingStationPhase; without it the driver stays idle even when
        /// auto-testing is enabled.
        /// </summary>
        public static bool TrackingStationPhaseRequested;
        static bool _tsDone;
        /// <summary>
        /// _bound marks that Bind has run; _ok holds its result, which every later Bind call
        /// returns without looking the members up again.
        /// </summary>
        static bool _bound;
        static bool _ok;
        /// <summary>
        /// The Sites object of the KSCLoader instance; receiver for lastSite, defaultSite and
        /// GetSiteByName.
        /// </summary>
        static object _sites;
        static FieldInfo _fiLastSite;
        static FieldInfo _fiDefaultSite;
        static MethodInfo _miGetSiteByName;
        static MethodInfo _miSetSiteAndResetCamera;
        // LastKSC.fetch / fetch.lastSite / fetch.OnSave — the "LastLaunchSite" signal.
        static PropertyInfo _piLastKscFetch;
        static FieldInfo _fiLastKscLastSite;
        static MethodInfo _miLastKscOnSave;

        /// <summary>
        /// Expected coordinates in degrees, passed to HomeNear for whichever of the two toggled
        /// sites is the target.
        /// </summary>
        const double KourouLat = 5.23938;
        const double KourouLon = -52.768487;
        const double CapeLat = 28.608389;
        const double CapeLon = -80.604333;

        public static void RequestTrackingStationPhase()
        {
            TrackingStationPhaseRequested = true;
        }

        /// <summary>
        /// Success needs the Sites object, lastSite, GetSiteByName and SetSiteAndResetCamera;
        /// defaultSite and the LastKSC members are optional and only limit later probes when
        /// absent. An exception is logged and returns false, and because _bound is already set,
        /// later calls return the stored false.
        /// </summary>
        static bool Bind()
        {
            if (_bound) return _ok;
            _bound = true;
            try
            {
                AssemblyLoader.LoadedAssembly ksc = AssemblyLoader.loadedAssemblies
                    .FirstOrDefault(la => string.Equals(la.name, "KSCSwitcher",
                        StringComparison.OrdinalIgnoreCase));
                if (ksc == null || ksc.assembly == null)
                {
                    Debug.LogWarning(Tag + "KSCSwitcher assembly not loaded; skipping self-test.");
                    return false;
                }
                // Null when the type or static field is absent, which leads to a failed bind
                // through a null _sites or a thrown reflection error.
                object loader = ksc.assembly.GetType("regexKSP.KSCLoader")
                    ?.GetField("instance", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null);
                _sites = ksc.assembly.GetType("regexKSP.KSCLoader")
                    ?.GetField("Sites", BindingFlags.Public | BindingFlags.Instance)?.GetValue(loader);
                Type sitesType = ksc.assembly.GetType("regexKSP.KSCSiteManager");
                _fiLastSite = sitesType?.GetField("lastSite", BindingFlags.Public | BindingFlags.Instance);
                _fiDefaultSite = sitesType?.GetField("defaultSite", BindingFlags.Public | BindingFlags.Instance);
                _miGetSiteByName = sitesType?.GetMethod("GetSiteByName", BindingFlags.Public | BindingFlags.Instance);
                _miSetSiteAndResetCamera = ksc.assembly.GetType("regexKSP.KSCSwitcher")
                    ?.GetMethod("SetSiteAndResetCamera", BindingFlags.Public | BindingFlags.Static);
                Type lastKsc = ksc.assembly.GetType("regexKSP.LastKSC");
                _piLastKscFetch = lastKsc?.GetProperty("fetch", BindingFlags.Public | BindingFlags.Static);
                _fiLastKscLastSite = lastKsc?.GetField("lastSite", BindingFlags.Public | BindingFlags.Instance);
                // OnSave is selected by its single ConfigNode parameter, so an overload with
                // another signature is not matched.
                _miLastKscOnSave = lastKsc?.GetMethod("OnSave", BindingFlags.Public | BindingFlags.Instance,
                    null, new Type[] { typeof(ConfigNode) }, null);
                _ok = _sites != null && _fiLastSite != null && _miGetSiteByName != null && _miSetSiteAndResetCamera != null;
                if (!_ok)
                    Debug.LogError(Tag + "bind failed (sites=" + (_sites != null)
                        + " last=" + (_fiLastSite != null) + " get=" + (_miGetSiteByName != null)
                        + " set=" + (_miSetSiteAndResetCamera != null) + ")");
                return _ok;
            }
            catch (Exception e)
            {
                Debug.LogError(Tag + "bind threw: " + e);
                return false;
            }
        }

        /// <summary>
        /// Reads lastSite and falls back to defaultSite when it is null or empty; returns the
        /// literal "(null)" when both are, so comparisons and logs never receive null.
        /// </summary>
        static string ActiveSite()
        {
            string s = _fiLastSite?.GetValue(_sites) as string;
            if (string.IsNullOrEmpty(s)) s = _fiDefaultSite?.GetValue(_sites) as string;
            return string.IsNullOrEmpty(s) ? "(null)" : s;
        }

        // ===================================================================
        // TRACKING STATION: free-switch via the real API
        // ===================================================================
        static IEnumerator RunTrackingStation()
        {
            Debug.Log(Tag + "=== free-switch downstream self-test (Tracking Station scene) ===");
            // 0. wait (unscaled, bounded) for KSCSwitcher to bind and LastKSC to come up.
            float wait = 0f;
            // Waits at most about 15 seconds of unscaled time, so a paused or slowed game clock
            // does not stretch it, until Bind succeeds and LastKSC.fetch is non-null; if only the
            // fetch stays null, the test still proceeds.
            while (wait < 15f && (!Bind() || LastKscFetch() == null))
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }
            if (!Bind())
            {
                Debug.LogError(Tag + "KSCSwitcher not bound; aborting.");
                yield break;
            }
            CelestialBody home = FlightGlobals.GetHomeBody();
            string before = ActiveSite();
            // Toggles between the two sites: from fr_kourou the target is us_cape_canaveral, and
            // from any other value, including "(null)", it is fr_kourou, so repeated runs
            // alternate.
            string target = string.Equals(before, "fr_kourou", StringComparison.OrdinalIgnoreCase)
                ? "us_cape_canaveral" : "fr_kourou";
            double tgtLat = target == "fr_kourou" ? KourouLat : CapeLat;
            double tgtLon = target == "fr_kourou" ? KourouLon : CapeLon;
            Debug.Log(Tag + "active site BEFORE = " + before + "; switching to " + target);
            DumpHomes("BEFORE", home);

            // 1. ask KSCSwitcher for the switch — the same method its button calls, powerSave false.
            object siteCfg = _miGetSiteByName.Invoke(_sites, new object[] { target }) as ConfigNode;
            // The "as ConfigNode" cast above turns a missing site or a result of another type into
            // null, which stops the test before any switch.
            if (siteCfg == null)
            {
                Debug.LogError(Tag + "GetSiteByName('" + target + "') returned null; aborting.");
                yield break;
            }
            bool called = false;
            // The second argument is powerSave false; if Invoke throws, called stays false and the
            // test stops without checking anything.
            try { _miSetSiteAndResetCamera.Invoke(null, new object[] { siteCfg, false }); called = true; }
            catch (Exception e) { Debug.LogError(Tag + "SetSiteAndResetCamera threw: " + e); }
            if (!called) yield break;
            yield return AutoTestUtil.Dwell(2.5f);          // let the space-center scene startup run
            string after = ActiveSite();
            bool siteChanged = string.Equals(after, target, StringComparison.OrdinalIgnoreCase);
            Debug.Log(Tag + "active site AFTER = " + after + "  (siteChanged=" + siteChanged + ")");
            DumpHomes("AFTER", home);

            // 2. a ground station must now be present at the new site.
            bool coLocated = HomeNear(tgtLat, tgtLon, 0.6, home);
            Debug.Log(Tag + "co-located ground station at " + target + "? " + coLocated
                + " (expect True — comms need no 'home follow')");

            // 3. LastLaunchSite — the persistence signal — must be tracking the target site.
            object fetch = LastKscFetch();
            string lastField = "(no LastKSC)";
            string onSaveVal = "(not probed)";
            if (fetch != null)
            {
                // Each probe has its own try, so a failure in one still lets the other report;
                // errors become "ERR" text in the log rather than ending the test.
                try { lastField = _fiLastKscLastSite?.GetValue(fetch) as string ?? "(null)"; }
                catch (Exception e) { lastField = "ERR " + e.Message; }
                try
                {
                    // OnSave writes into a fresh node, so the probe reads only what LastKSC would
                    // save now without touching a save file; if OnSave was not bound, the node
                    // stays empty and the value reads "(absent)".
                    ConfigNode n = new ConfigNode();
                    _miLastKscOnSave?.Invoke(fetch, new object[] { n });
                    onSaveVal = n.GetValue("LastLaunchSite") ?? "(absent)";
                }
                catch (Exception e) { onSaveVal = "ERR " + e.Message; }
            }
            Debug.Log(Tag + "LastKSC.fetch.lastSite=" + lastField
                + " ; OnSave writes LastLaunchSite=" + onSaveVal);

            // 4. request the save.
            try
            {
                // Overwrites the "persistent" save in the current save folder; a throw is logged
                // and the result line is still written.
                GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
                Debug.Log(Tag + "SaveGame('persistent','" + HighLogic.SaveFolder + "') done.");
            }
            catch (Exception e) { Debug.LogError(Tag + "SaveGame threw: " + e); }

            // 5. result.
            bool persistMechanism = string.Equals(onSaveVal, target, StringComparison.OrdinalIgnoreCase);
            // PASS needs all three flags; persistMechanism compares the OnSave probe, so "(not
            // probed)", "(absent)" or an ERR text counts as false.
            Debug.Log(Tag + "RESULT siteChanged=" + siteChanged + " persistMechanism=" + persistMechanism
                + " coLocatedStation=" + coLocated
                + (siteChanged & persistMechanism & coLocated ? "  => PASS" : "  => CHECK LOG"));
        }

        static object LastKscFetch()
        {
            // Any exception while reading the static property becomes null, which the wait loop
            // treats as LastKSC not being up yet.
            try { return _piLastKscFetch?.GetValue(null, null); } catch { return null; }
        }

        // --- diagnostics -------------------------------------------------------
        static void DumpHomes(string when, CelestialBody body)
        {
            try
            {
                // Logs the number of CommNetHome objects in the scene and, for at most the first
                // six, the name and lat,lon to two decimals; "?" marks a home whose position could
                // not be read.
                CommNet.CommNetHome[] homes = UnityEngine.Object.FindObjectsOfType<CommNet.CommNetHome>();
                if (homes == null || homes.Length == 0) {
                    Debug.LogWarning(Tag + when + ": no CommNetHome objects found."); return;
                }
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(Tag).Append(when).Append(": ").Append(homes.Length).Append(" ground node(s). Sample: ");
                foreach (CommNet.CommNetHome h in homes.Take(6))
                {
                    var ll = HomeLatLon(h, body);
                    sb.Append(NameOf(h)).Append('(').Append(ll.ok ? ll.lat.ToString("F2") + "," + ll.lon.ToString("F2") : "?").Append(") ");
                }
                Debug.Log(sb.ToString());
            }
            catch (Exception e) { Debug.LogError(Tag + "DumpHomes threw: " + e); }
        }

        /// <summary>
        /// True when any CommNetHome lies within tolDeg of both target latitude and longitude, a
        /// box rather than a distance; longitude goes through AngleDiff so sites near the ±180°
        /// seam compare correctly. Homes without a readable position are skipped, and if none match
        /// the result is false.
        /// </summary>
        static bool HomeNear(double lat, double lon, double tolDeg, CelestialBody body)
        {
            CommNet.CommNetHome[] homes = UnityEngine.Object.FindObjectsOfType<CommNet.CommNetHome>();
            foreach (CommNet.CommNetHome h in homes)
            {
                var ll = HomeLatLon(h, body);
                if (!ll.ok) continue;
                if (Math.Abs(ll.lat - lat) <= tolDeg && Math.Abs(AngleDiff(ll.lon, lon)) <= tolDeg) return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers the node name; an empty name or an exception while reading it falls back to the
        /// runtime type name.
        /// </summary>
        static string NameOf(CommNet.CommNetHome h)
        {
            try { if (!string.IsNullOrEmpty(h.nodeName)) return h.nodeName; } catch { }
            return h.GetType().Name;
        }

        /// <summary>
        /// Returns ok false for a null home or body, or when no position source gives a vector
        /// longer than 1 unit, which rejects default zero vectors.
        /// </summary>
        static (double lat, double lon, bool ok) HomeLatLon(CommNet.CommNetHome h, CelestialBody body)
        {
            if (h == null || body == null) return (0, 0, false);
            try
            {
                // Read the home's 'comm' node and its 'precisePosition' (or 'position') field
                // through reflection; fall back to the transform below.
                object antenna = h.GetType().GetField("comm",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy)?.GetValue(h);
                if (antenna != null)
                {
                    var fi = antenna.GetType().GetField("precisePosition")
                          ?? antenna.GetType().GetField("position");
                    if (fi != null)
                    {
                        object v = fi.GetValue(antenna);
                        // Accepts a double- or single-precision vector; any other type gives the
                        // zero default, fails the length test and falls through to the transform.
                        Vector3d v3 = v is Vector3d dd ? dd : (v is Vector3 vf) ? new Vector3d(vf.x, vf.y, vf.z) : default;
                        if (v3.magnitude > 1)
                        {
                            double lat = body.GetLatitude(v3, false), lon = body.GetLongitude(v3, false);
                            return (lat, lon, true);
                        }
                    }
                }
            }
            catch { }
            try
            {
                // Fallback: the GameObject's world position, widened to double precision for the
                // body's latitude and longitude methods.
                Vector3 p = h.transform.position;
                Vector3d v3 = new Vector3d(p.x, p.y, p.z);
                if (v3.magnitude > 1) { double lat = body.GetLatitude(v3, false), lon = body.GetLongitude(v3, false); return (lat, lon, true); }
            }
            catch { }
            return (0, 0, false);
        }

        static double AngleDiff(double a, double b)
        {
            // Wraps a difference into the range -180 to 180; C# % keeps the dividend's sign, so
            // 179 - (-179) = 358 becomes -2 and -179 - 179 = -358 becomes 2.
            double d = (a - b) % 360.0; if (d > 180) d -= 360; if (d < -180) d += 360; return d;
        }
    }
}
