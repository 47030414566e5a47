/*
 * Automates a diagnostic run. One main-menu component starts a new game in the configured mode,
 * and a Space Center component then walks through the configured building screens. Both gate
 * themselves on flags in AutoTestConfig: the starter sets CareerStarted, and the driver requires
 * it and sets SequenceDone, so each step runs once. The driver waits for systems and buildings,
 * logs every subsystem self-test report, and visits each screen in order through a shared _ok flag
 * written by Wait. It then hands off to at most one follow-up scene, or quits.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Contracts;

// AXE in-game auto-test.
//
// Purpose: drive a new career game into the configured Space Center building
// windows and assert they open and close. Every result is logged as an
// [AXE][AutoTest] line to KSP.log.
//
// This is strictly diagnostic: it only OPENS and CLOSES building windows,
// records facts and takes screenshots. It no-ops unless AutoTestConfig reports
// the test as enabled.
//
// Flow:
//   1. AxeAutoTestStarter (main menu) starts a new game in the configured mode.
//   2. AxeAutoTestDriver (Space Center) waits for systems + buildings to
//      initialize, then enters the configured building windows in sequence.
//
// For each page: EnterBuilding() -> wait for page -> dwell -> screenshot to
// <KSPRoot>/axe-shot-<Key>.png -> BtnExit() -> wait for close.
namespace RPAxe.AutoTest
{
    // Mirrors MainMenu.CreateAndStartGame(string, Game.Modes): seed the static
    // new-game parameters and mode, then call the (string, Game.Modes) overload
    // that starts the game load.
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public class AxeAutoTestStarter : MonoBehaviour
    {
        private void Start()
        {
            AutoTestConfig.EnsureLoaded();
            // Skips when the test is disabled or a game was already started, so returning to the
            // main menu later does not create a second save.
            if (!AutoTestConfig.Enabled || AutoTestConfig.CareerStarted)
            {
                return;
            }
            // Set before the coroutine starts so that a repeated Start cannot queue another game
            // creation while the first is still waiting; the Space Center driver also requires
            // this flag.
            AutoTestConfig.CareerStarted = true;
            StartCoroutine(StartGameRoutine());
        }

        private IEnumerator StartGameRoutine()
        {
            Debug.Log("[AXE][AutoTest] Enabled. Starting a new " + AutoTestConfig.GameMode + " game, then exercising: " + string.Join(" -> ", AutoTestConfig.Screens));

            // Give the scene a moment to stabilise, then grab the MainMenu.
            yield return AutoTestUtil.Dwell(1.5f);

            MainMenu mm = null;
            float t = 0f;
            // Polls once per frame for up to 15 real seconds; the lookup happens before the time
            // advances, so a menu already present is found on the first frame.
            while (t < 15f)
            {
                mm = UnityEngine.Object.FindObjectOfType<MainMenu>();
                if (mm != null) break;
                t += Time.unscaledDeltaTime;
                yield return null;
            }

            if (mm == null)
            {
                Debug.LogError("[AXE][AutoTest] MainMenu component not found; cannot start game.");
                yield break;
            }

            // Force Realism Overhaul's main-menu career override on so the
            // career mode is allowed.
            EnsureCareerAllowed();
            // One frame passes after the override is set, before the game is created.
            yield return null;

            // Exceptions from the reflected call arrive here wrapped by reflection and are only
            // logged, which leaves the starter idle without any retry.
            try { CreateGame(mm); } catch (Exception e) { Debug.LogError("[AXE][AutoTest] Failed to create/start game: " + e); }
        }

        private static void EnsureCareerAllowed()
        {
            try
            {
                // Searches every loaded assembly for the type by full name; if no assembly defines
                // it, patchType is null and nothing is changed.
                var patchType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("RealismOverhaul.Harmony.PatchMainMenu"))
                    .FirstOrDefault(x => x != null);
                // Writes the private static field directly; a missing field is silently skipped,
                // and any other error becomes the warning below instead of stopping game creation.
                patchType?.GetField("_overrideCareer", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[AXE][AutoTest] could not set RO career override: " + e.Message);
            }
        }

        private static void CreateGame(MainMenu mm)
        {
            // 1. Default game parameters for the configured mode, stored in the
            //    static "newGameParameters" / "newGameMode" fields.
            GameParameters p = GameParameters.GetDefaultParameters(AutoTestConfig.GameMode, GameParameters.Preset.Normal);

            Type t = typeof(MainMenu);
            FieldInfo fParams = t.GetField("newGameParameters", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo fMode = t.GetField("newGameMode", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Either field may be absent, in which case its value is silently not set and game
            // creation still proceeds.
            fParams?.SetValue(null, p);
            fMode?.SetValue(null, AutoTestConfig.GameMode);

            // 2. Invoke MainMenu.CreateAndStartGame(string fileName, Game.Modes mode),
            //    picking the exact (string, Game.Modes) shape.
            MethodInfo mi = t.GetMethod("CreateAndStartGame",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new Type[] { typeof(string), typeof(Game.Modes) }, null);

            // The exact parameter types given to GetMethod select only the (string, Game.Modes)
            // overload; any other shape leaves mi null and stops here.
            if (mi == null)
            {
                Debug.LogError("[AXE][AutoTest] MainMenu.CreateAndStartGame(string, Game.Modes) not found.");
                return;
            }

            Debug.Log("[AXE][AutoTest] Creating new " + AutoTestConfig.GameMode + " save '" + AutoTestConfig.SaveName + "' and loading the Space Center...");
            mi.Invoke(mm, new object[] { AutoTestConfig.SaveName, AutoTestConfig.GameMode });
        }
    }

    // ------------------------------------------------------------------ driver
    // Runs when the Space Center loads. Bails immediately unless the starter
    // created the current game and the sequence has not run yet.
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class AxeAutoTestDriver : MonoBehaviour
    {
        /// <summary>
        /// Outcome of the latest Wait or VisitScreen step; Wait resets it to false on entry, and
        /// callers read it right after each yield.
        /// </summary>
        private bool _ok = false;

        private void Start()
        {
            AutoTestConfig.EnsureLoaded();
            // Runs only for a game the starter created, and only once: SequenceDone is set below
            // before the coroutine, so later visits to the Space Center return here.
            if (!AutoTestConfig.Enabled || !AutoTestConfig.CareerStarted || AutoTestConfig.SequenceDone)
            {
                return;
            }
            if (HighLogic.CurrentGame == null)
            {
                return;
            }

            AutoTestConfig.SequenceDone = true;
            StartCoroutine(RunSequence());
        }

        private IEnumerator RunSequence()
        {
            yield return RunSteps();

            // Continue from the Space Center into a flight for the avionics test.
            if (AxeAvionicsFlightTest.FlightPhaseRequested)
            {
                Debug.Log("[AXE][AutoTest] Launching a probe for the avionics flight test...");
                yield return AutoTestUtil.Dwell(1.0f);
                if (AxeAvionicsFlightTest.Launch())
                {
                    yield break; // flight scene now drives the avionics test.
                }
            }

            // Continue from the Space Center into the Tracking Station for the
            // KSC-switch persistence test.
            if (AxeKscSwitchSelfTest.TrackingStationPhaseRequested)
            {
                Debug.Log("[AXE][AutoTest] Loading Tracking Station for the free-KSC-switch persistence test...");
                yield return AutoTestUtil.Dwell(1.0f);
                // Every later branch is skipped, so a tracking-station run never reaches the quit
                // below.
                HighLogic.LoadScene(GameScenes.TRACKSTATION);
                yield break;
            }

            if (AxeCraftPricer.EditorPhaseRequested)
            {
                Debug.Log("[AXE][AutoTest] Loading the VAB for the craft-pricing sweep...");
                yield return AutoTestUtil.Dwell(1.0f);
                EditorDriver.StartEditor(EditorFacility.VAB);
                yield break;
            }

            // Reached when no follow-up phase took over the run, including when RunSteps aborted
            // before requesting any.
            if (AutoTestConfig.QuitWhenDone)
            {
                Debug.Log("[AXE][AutoTest] Test finished; quitting KSP in " + AutoTestConfig.QuitDelaySeconds + "s...");
                yield return AutoTestUtil.Dwell(AutoTestConfig.QuitDelaySeconds);
                AutoTestUtil.HardQuit();
            }
        }

        private IEnumerator RunSteps()
        {
            var defs = new System.Collections.Generic.List<ScreenDef>();
            // Unknown keys are logged and dropped while the order of the rest is kept, so a list
            // with one bad key still visits the others.
            foreach (var key in AutoTestConfig.Screens)
            {
                var def = ScreenRegistry.Resolve(key);
                if (def == null)
                {
                    Debug.LogWarning("[AXE][AutoTest] unknown screen '" + key + "' (skipped). Valid: RND, MISSIONCONTROL, ADMINISTRATION, ASTRONAUTCOMPLEX.");
                    continue;
                }
                defs.Add(def);
            }
            if (defs.Count == 0)
            {
                Debug.LogWarning("[AXE][AutoTest] no valid screens configured; nothing to do.");
                yield break;
            }

            // System readiness is required only if at least one selected screen declares that it
            // needs the system.
            bool needsRnD = defs.Any(s => s.NeedsRnD);
            bool needsContracts = defs.Any(s => s.NeedsContracts);

            Debug.Log("[AXE][AutoTest] Space Center loaded. Waiting for systems + buildings (" + string.Join(" -> ", defs.Select(d => d.Key).ToArray()) + ")...");
            // Ready means the scene is the Space Center, each needed system instance exists, and
            // an object of every selected building type is found.
            yield return Wait(
                () =>
                    HighLogic.LoadedScene == GameScenes.SPACECENTER &&
                    (!needsRnD || ResearchAndDevelopment.Instance != null) &&
                    (!needsContracts || ContractSystem.Instance != null) &&
                    defs.All(s => UnityEngine.Object.FindObjectOfType(s.Building) != null),
                AutoTestConfig.StepTimeoutSeconds, "systems + buildings ready");

            if (!_ok)
            {
                Fail("systems/buildings did not initialize");
                yield break;
            }

            // Log each subsystem's self-test report.
            yield return AutoTestUtil.Dwell(AutoTestConfig.SettleSeconds);
            // Each report is wrapped on its own so that one self-test throwing is logged and the
            // remaining reports still run.
            try { Debug.Log("[AXE][AutoTest][DSN] " + AxeTrackingStationGate.SelfTestReport()); }
            catch (Exception e) { Debug.LogError("[AXE][AutoTest][DSN] self-test threw: " + e); }
            try { Debug.Log("[AXE][AutoTest][FAC] " + AxeFacilitiesSelfTest.SelfTestReport()); }
            catch (Exception e) { Debug.LogError("[AXE][AutoTest][FAC] self-test threw: " + e); }
            try { Debug.Log("[AXE][AutoTest][AVI] " + ModuleAxeAvionics.ShieldedLadderReport()); }
            catch (Exception e) { Debug.LogError("[AXE][AutoTest][AVI] self-test threw: " + e); }
            try { Debug.Log("[AXE][AutoTest][AVI] " + ModuleAxeAvionics.HibernateLadderReport()); }
            catch (Exception e) { Debug.LogError("[AXE][AutoTest][AVI] self-test threw: " + e); }
            try { Debug.Log("[AXE][AutoTest][SIM] " + RPAxe.Simulation.AxeSimulation.SelfTestReport()); }
            catch (Exception e) { Debug.LogError("[AXE][AutoTest][SIM] self-test threw: " + e); }
            try { Debug.Log("[AXE][AutoTest][ECON] " + AxeEconomySelfTest.SelfTestReport()); }
            catch (Exception e) { Debug.LogError("[AXE][AutoTest][ECON] self-test threw: " + e); }

            if (AutoTestConfig.BiomeTest)
            {
                yield return AxeBiomeSelfTest.Run();
            }

            // Screens run strictly in sequence; the first one that leaves _ok false aborts the
            // rest and skips the phase requests below.
            foreach (var s in defs)
            {
                yield return VisitScreen(s);
                if (!_ok)
                {
                    Fail(s.Key + " step failed");
                    yield break;
                }
            }

            Debug.Log("[AXE][AutoTest] SUCCESS: visited " + defs.Count + " screen(s) [" + string.Join(", ", defs.Select(d => d.Key).ToArray()) + "]. Test sequence complete.");

            // The three phases are only requested here; RunSequence acts on them after RunSteps
            // returns.
            if (AutoTestConfig.KscSwitchTest)
            {
                AxeKscSwitchSelfTest.RequestTrackingStationPhase();
            }
            if (AutoTestConfig.PriceCraftTest)
            {
                AxeCraftPricer.RequestEditorPhase();
            }
            if (AutoTestConfig.AvionicsTest)
            {
                AxeAvionicsFlightTest.RequestFlightPhase();
            }
        }

        private IEnumerator VisitScreen(ScreenDef s)
        {
            Debug.Log("[AXE][AutoTest] === " + s.Key + " ===");
            // Popups are dismissed first, presumably so they do not sit over the building window.
            AutoTestUtil.DismissPopups();

            SpaceCenterBuilding building = UnityEngine.Object.FindObjectOfType(s.Building) as SpaceCenterBuilding;
            if (building == null)
            {
                _ok = false;
                Debug.LogError("[AXE][AutoTest] " + s.Key + " building not found; cannot enter.");
                yield break;
            }

            // Primary: the canonical KSP player action.
            Debug.Log("[AXE][AutoTest] Entering " + s.Key + " via EnterBuilding()...");
            // TryInvoke's result is ignored: whether the screen opened is judged only by the Wait
            // that follows.
            TryInvoke(() => building.EnterBuilding(), s.Key + ".EnterBuilding()");
            yield return Wait(() => IsOpen(s), AutoTestConfig.EnterAttemptSeconds, s.Key + " open (EnterBuilding)");

            // Fallback: reflected OnClicked.
            if (!_ok)
            {
                Debug.LogWarning("[AXE][AutoTest] " + s.Key + " not open via EnterBuilding(); trying OnClicked() fallback.");
                MethodInfo onClicked = building.GetType().GetMethod("OnClicked",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (onClicked != null)
                {
                    TryInvoke(() => onClicked.Invoke(building, null), s.Key + ".OnClicked()");
                    yield return Wait(() => IsOpen(s), AutoTestConfig.StepTimeoutSeconds, s.Key + " open (OnClicked)");
                }
            }

            if (!_ok)
            {
                Debug.LogError("[AXE][AutoTest] " + s.Key + " did not open.");
                yield break;
            }

            Debug.Log("[AXE][AutoTest] " + s.Key + " open. Dwelling " + AutoTestConfig.DwellSeconds + "s...");
            // Leave the window up, then capture it.
            yield return AutoTestUtil.Dwell(Mathf.Max(1f, AutoTestConfig.DwellSeconds - 1f));
            AutoTestUtil.DismissPopups();
            CaptureShot(s.Key);
            // Unity writes the requested screenshot at the end of a frame, so the window stays
            // open a little longer before it is exited.
            yield return AutoTestUtil.Dwell(1f);

            Debug.Log("[AXE][AutoTest] Exiting " + s.Key + "...");
            // BtnExit is private on the despawner, so it is reached through reflection; a missing
            // instance, missing method or throw all count as a failure.
            if (!InvokeDespawnerExit(s.Despawner))
            {
                _ok = false;
                Debug.LogError("[AXE][AutoTest] could not operate " + s.Key + " despawner.");
                yield break;
            }
            // A window counts as closed once no object of the despawner type can be found.
            yield return Wait(() => !IsOpen(s), AutoTestConfig.StepTimeoutSeconds, s.Key + " closed");
            if (!_ok)
            {
                Debug.LogError("[AXE][AutoTest] " + s.Key + " did not close.");
                yield break;
            }

            // Settling after each close gives the next screen a quiet start.
            yield return AutoTestUtil.Dwell(AutoTestConfig.SettleSeconds);
        }

        /// <summary>
        /// Open is inferred from an object of the screen's despawner type being found, not from the
        /// building itself.
        /// </summary>
        private static bool IsOpen(ScreenDef s)
        {
            return UnityEngine.Object.FindObjectOfType(s.Despawner) != null;
        }

        // Request a screenshot to <KSPRoot>/axe-shot-<Key>.png, keeping only
        // letters and digits of the key in the file name.
        private static void CaptureShot(string key)
        {
            try
            {
                // Only letters and digits survive, so the file name stays plain. "MISSIONCONTROL"
                // gives axe-shot-MISSIONCONTROL.png, and a key such as "R&D" would give
                // axe-shot-RD.png.
                string safeKey = new string(key.Where(char.IsLetterOrDigit).ToArray());
                string path = KSPUtil.ApplicationRootPath + "axe-shot-" + safeKey + ".png";
                ScreenCapture.CaptureScreenshot(path);
                Debug.Log("[AXE][AutoTest] screenshot requested -> " + path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[AXE][AutoTest] screenshot failed: " + e.Message);
            }
        }

        // Invoke the private BtnExit() on despawner instance. Returns true if the
        // despawner exists and the method invoked cleanly.
        private static bool InvokeDespawnerExit(Type despawnerType)
        {
            UnityEngine.Object despawner = UnityEngine.Object.FindObjectOfType(despawnerType);
            if (despawner == null) return false;
            MethodInfo exit = despawnerType.GetMethod("BtnExit",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (exit == null) return false;
            try
            {
                // Exceptions thrown inside BtnExit reach the catch below wrapped by reflection and
                // are logged with their inner details in the message.
                exit.Invoke(despawner, null);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("[AXE][AutoTest] " + despawnerType.Name + ".BtnExit() threw: " + e);
                return false;
            }
        }

        private static bool TryInvoke(Action a, string what)
        {
            // Converts any exception into a logged false, so one failing call never stops the
            // coroutine that made it.
            try { a(); return true; }
            catch (Exception e) { Debug.LogError("[AXE][AutoTest] " + what + " threw: " + e); return false; }
        }

        private static void Fail(string why)
        {
            // Only logs; callers return themselves, and this line is the single FAILED marker for
            // a run.
            Debug.LogError("[AXE][AutoTest] FAILED: " + why + ". (Test sequence aborted.)");
        }

        // Frame-limited wait for a condition with timeout. Sets _ok true on success.
        private IEnumerator Wait(Func<bool> cond, float timeout, string label)
        {
            // Reset before polling, so a timeout always leaves _ok false even if an earlier step
            // had succeeded.
            _ok = false;
            float t = 0f;
            while (t < timeout)
            {
                bool v = false;
                // A throwing condition is logged and counted as false for that frame, and polling
                // continues until the timeout.
                try { v = cond(); } catch (Exception e) { Debug.LogWarning("[AXE][AutoTest] condition '" + label + "' threw: " + e.Message); }
                if (v) { _ok = true; yield break; }
                // Time is measured with unscaled frame time, so the game's time scale has no
                // effect. For example, a 10 s timeout at 60 fps is about 600 polls.
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            Debug.LogWarning("[AXE][AutoTest] timeout (" + timeout + "s) waiting for: " + label);
        }
    }
}
