/*
 * Runs in the flight scene during a simulated flight and shows a simulation window that replaces
 * the stock recovery action. Start turns off autosave and starts two coroutines. One rewires the
 * recovery button to reopen the window; the other waits for the vessel to spawn, counts down, then
 * moves it into the requested orbit and optionally advances universal time. Window buttons only
 * record a pending action, and Update carries it out on the next frame. A revert-to-launch event
 * clears the params' Moved flag so the orbit placement repeats.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace RPAxe.Simulation
{
    /// <summary>
    /// Runs in the flight scene while a simulation is active. Two jobs: (1) point the recovery button at this
    /// mod's simulation menu; (2) if the sim asked to start in orbit, move the vessel once it exists and finishes
    /// spawning.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class AxeSimulationFlight : MonoBehaviour
    {
        private bool _showWindow;
        private Pending _pending;

        void Start()
        {
            if (!AxeSimulation.IsSimulatedFlight) return;
            _showWindow = true;
            // Autosave is turned off so the simulated state is not written into the save while
            // flying.
            if (HighLogic.CurrentGame?.Parameters?.Flight != null)
                HighLogic.CurrentGame.Parameters.Flight.CanAutoSave = false;
            GameEvents.OnRevertToLaunchFlightState.Add(OnRevertToLaunch);
            StartCoroutine(HookRecoveryButton());
            StartCoroutine(MoveRoutine());
        }

        void OnDestroy()
        {
            GameEvents.OnRevertToLaunchFlightState.Remove(OnRevertToLaunch);
        }

        // "Restart" route: clear the moved flag so the vessel is put in orbit again.
        private void OnRevertToLaunch(FlightState st)
        {
            // Without this, Moved stays true and MoveRoutine would leave the restarted vessel on
            // the pad.
            if (AxeSimulation.IsSimulatedFlight) AxeSimulation.Params?.Reset();
        }

        void Update()
        {
            if (_pending == Pending.None) return;
            var p = _pending;
            // Cleared before acting so each click triggers exactly one revert.
            _pending = Pending.None;
            if (p == Pending.Restart)
            {
                // The quicksave and quickload locks are set again before reverting to launch.
                AxeSimulationSave.EnableSimLocks();
                if (FlightDriver.CanRevertToPostInit) FlightDriver.RevertToLaunch();
            }
            else if (p == Pending.Revert)
            {
                // With no params the revert falls back to the vertical assembly building.
                var ef = AxeSimulation.Params != null ? AxeSimulation.Params.Facility : EditorFacility.VAB;
                if (FlightDriver.CanRevertToPrelaunch) FlightDriver.RevertToPrelaunch(ef);
            }
        }

        #region recovery dialog swap
        // Clear the recovery button's click action and point it at our window. Retry for a few seconds because
        // the widget may not exist yet when flight starts.
        private IEnumerator HookRecoveryButton()
        {
            // Twenty tries 0.25 s apart give the widget about 5 s to appear before giving up.
            for (int i = 0; i < 20; i++)
            {
                var sliderButtons = FindObjectOfType<KSP.UI.Screens.AltimeterSliderButtons>();
                if (sliderButtons != null && sliderButtons.vesselRecoveryButton != null)
                {
                    // A fresh event drops every existing listener, so the stock recovery no longer
                    // runs from this button.
                    sliderButtons.vesselRecoveryButton.onClick = new Button.ButtonClickedEvent();
                    sliderButtons.vesselRecoveryButton.onClick.AddListener(() => { _showWindow = true; });
                    yield break;
                }
                yield return new WaitForSeconds(0.25f);
            }
        }
        #endregion

        #region start in orbit
        private IEnumerator MoveRoutine()
        {
            var p = AxeSimulation.Params;
            // A run on the pad, or one already placed, needs no move.
            if (p == null || !p.InOrbit || p.Moved) yield break;

            // Wait until the vehicle is physically present.
            var spawn = new AxeSpawnWait();
            yield return StartCoroutine(spawn.Run(60f));
            if (spawn.Vessel == null)
            {
                Debug.LogWarning("[AXE][Sim] no vessel finished spawning; not moving to orbit.");
                yield break;
            }

            // With DelaySeconds 3 this posts 3, 2 and 1, each for one second.
            for (int i = p.DelaySeconds; i > 0; i--)
            {
                ScreenMessages.PostScreenMessage(string.Format("Moving to orbit in {0}...", i), 1f, ScreenMessageStyle.UPPER_CENTER);
                yield return new WaitForSeconds(1f);
            }

            // The active vessel is read again after the countdown instead of using the spawned
            // one.
            var v = FlightGlobals.ActiveVessel;
            if (v == null) yield break;
            yield return new WaitForEndOfFrame();

            try
            {
                AxeVesselTeleport.PutInOrbit(v, p.Body, p.Periapsis, p.Apoapsis, p.Inclination, p.Lan, p.ArgPe);
                // Days become seconds at 86400 each: 1.5 days advances the clock by 129600 s.
                if (p.WarpDays > 0d) Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + p.WarpDays * 86400d);
            }
            catch (Exception e)
            {
                Debug.LogError("[AXE][Sim] teleport to orbit failed: " + e);
                yield break;
            }
            // Set only after a successful move, so after an exception a restart tries again.
            p.Moved = true;

            // For a 200 km circular orbit with 1.5 days of warp this reads "200×200 km, +1.5 d".
            string warp = p.WarpDays > 0d ? string.Format(", +{0:0.#} d", p.WarpDays) : "";
            ScreenMessages.PostScreenMessage(string.Format("Simulation — orbiting {0} {1:0}×{2:0} km{3}",
                p.Body.bodyName, p.Periapsis / 1000d, p.Apoapsis / 1000d, warp), 6f, ScreenMessageStyle.UPPER_CENTER);
        }
        #endregion

        #region window
        private Rect _win = new Rect(Screen.width / 2 - 135, 40, 270, 10);
        private enum Pending { None, Restart, Revert }

        private void OnGUI()
        {
            if (!AxeSimulation.IsSimulatedFlight) return;
            GUI.skin = HighLogic.Skin;
            if (_showWindow) _win = GUILayout.Window(GetInstanceID(), _win, DrawWindow, "Simulation");
            else if (GUI.Button(new Rect(Screen.width / 2 - 40, 0, 80, 24), "SIM")) _showWindow = true;
        }

        private void DrawWindow(int id)
        {
            GUILayout.BeginVertical();
            Header("This is a simulation.");
            GUILayout.Label("Nothing here is saved — funds, science and time revert on exit.");
            GUILayout.Space(4);

            GUI.enabled = FlightDriver.CanRevertToPostInit;
            if (GUILayout.Button("Restart Simulation")) _pending = Pending.Restart;

            GUI.enabled = FlightDriver.CanRevertToPrelaunch;
            if (GUILayout.Button("Revert to Editor")) _pending = Pending.Revert;

            // Re-enabled so Close stays clickable even when both revert options are unavailable.
            GUI.enabled = true;
            if (GUILayout.Button("Close")) _showWindow = false;
            GUILayout.EndVertical();
            GUI.DragWindow();
        }

        private static GUIStyle _hdr;
        private static void Header(string s)
        {
            if (_hdr == null) { _hdr = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold }; _hdr.normal.textColor = XKCDColors.Orange; }
            GUILayout.Label(s, _hdr);
        }
        #endregion
    }
}
