/*
 * Runs practice flights from the editor. StartSim validates the request, backs up the save, writes
 * the current craft to a temp file, picks a crew, sets the sim flag and locks, forces the revert
 * options on and launches. EndSimAndRestore restores the backup and the original revert settings,
 * then clears the flag and Params. IsSimulatedFlight and Params are shared static state for the
 * running simulation. A backup file left on disk also counts as a running simulation, so StartSim
 * and EndSimAndRestore must pair up.
 */
using System;
using System.IO;
using KSP.UI;
using UnityEngine;

namespace RPAxe.Simulation
{
    // Simulated flights: the editor's craft is launched after a backup of the save
    // is made, with reverts forced on; ending the simulation restores the backup.
    public static class AxeSimulation
    {
        public static bool IsSimulatedFlight;
        public static AxeSimulationParams Params;

        // the revert settings as they were before the simulation forced them on
        private static bool _revertsSnapshot;
        private static bool _origCanLeaveToEditor;
        private static bool _origCanRestart;
        private static bool _origCanQuickLoad;

        /// <summary>
        /// Null until FeatureEnabled is first read, which triggers LoadSettings.
        /// </summary>
        private static bool? _enabled;

        public static bool FeatureEnabled
        {
            get
            {
                if (!_enabled.HasValue) LoadSettings();
                return _enabled.Value;
            }
        }

        // AXE_SIMULATION { enabled = ... }; enabled unless a node says otherwise.
        private static void LoadSettings()
        {
            // Defaults to true. Each AXE_SIMULATION node carrying an enabled value overwrites the
            // result, so the last such node wins. A load error keeps whatever had been set before
            // the failure.
            _enabled = true;
            try
            {
                foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("AXE_SIMULATION"))
                {
                    bool enabled = true;
                    if (node.TryGetValue("enabled", ref enabled)) _enabled = enabled;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AXE][Sim] settings load failed, defaulting enabled: " + ex.Message);
            }
        }

        public static bool StartSim(AxeSimulationParams p, out string err)
        {
            err = null;
            // A leftover backup blocks a new simulation even when the flag is false, for example
            // after a restart mid-simulation, until EndSimAndRestore clears it.
            if (IsSimulatedFlight || AxeSimulationSave.BackupExists())
            {
                err = "A simulation is already in progress.";
                return false;
            }
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null
                || EditorLogic.fetch.ship.parts == null || EditorLogic.fetch.ship.parts.Count == 0)
            {
                err = "Nothing to simulate — the editor is empty.";
                return false;
            }
            if (p == null || p.Body == null)
            {
                err = "No target body selected.";
                return false;
            }
            if (!AxeSimulationGate.CanSimulate(p.Body))
            {
                err = "Simulating " + p.Body.bodyName + " requires " + AxeSimulationGate.GateNodeTitle() + ".";
                return false;
            }

            try
            {
                // Params is set before the backup, so the failure paths below clear it again.
                p.Facility = EditorDriver.editorFacility;
                Params = p;

                AxeSimulationSave.MakeBackup();
                // The backup is checked on disk after writing, and the launch stops if it is
                // missing.
                if (!AxeSimulationSave.BackupExists())
                {
                    err = "Could not write the pre-simulation backup save; aborting to protect your career.";
                    Params = null;
                    return false;
                }

                ConfigNode ship = EditorLogic.fetch.ship.SaveShip();
                // The craft goes to a fixed file name in the save's Ships folder, overwritten by
                // each simulation.
                string craftPath = KSPUtil.ApplicationRootPath + "saves/" + HighLogic.SaveFolder + "/Ships/AXE_sim_temp.craft";
                Directory.CreateDirectory(Path.GetDirectoryName(craftPath));
                ship.Save(craftPath);

                // The crew dialog's manifest is used when the dialog exists; otherwise the
                // roster's default crew for this ship is used.
                VesselCrewManifest crew = CrewAssignmentDialog.Instance != null
                    ? CrewAssignmentDialog.Instance.GetManifest(true) : null;
                if (crew == null)
                    crew = HighLogic.CurrentGame.CrewRoster.DefaultCrewForVessel(ship, null, true, false);

                // The flag, the locks and the revert override are all set before the launch call,
                // so the flight scene starts in simulation state.
                IsSimulatedFlight = true;
                AxeSimulationSave.EnableSimLocks();
                ForceEnableReverts();

                Debug.Log(string.Format("[AXE][Sim] Starting simulation: body={0} inOrbit={1} ", p.Body.bodyName, p.InOrbit)
                          + string.Format("pe={0:0}m ap={1:0}m inc={2:0}deg ", p.Periapsis, p.Apoapsis, p.Inclination)
                          + string.Format("warpDays={0:0.#} delay={1}s", p.WarpDays, p.DelaySeconds));

                FlightDriver.StartWithNewLaunch(craftPath, EditorLogic.FlagURL, EditorLogic.fetch.launchSiteName, crew);
                return true;
            }
            catch (Exception ex)
            {
                // Unwinds in reverse: clears the flag and Params, releases the locks, puts the
                // revert settings back and restores the backup if one was written.
                Debug.LogError("[AXE][Sim] StartSim failed: " + ex);
                IsSimulatedFlight = false;
                Params = null;
                AxeSimulationSave.DisableSimLocks();
                RestoreReverts();
                if (AxeSimulationSave.BackupExists()) AxeSimulationSave.Restore();
                err = "Simulation failed to start (see log).";
                return false;
            }
        }

        public static void EndSimAndRestore()
        {
            // With a backup present the save is restored. Without one, only the sim locks are
            // released.
            if (AxeSimulationSave.BackupExists())
                AxeSimulationSave.Restore();
            else
                AxeSimulationSave.DisableSimLocks();
            RestoreReverts();
            IsSimulatedFlight = false;
            Params = null;
        }

        private static void ForceEnableReverts()
        {
            GameParameters.FlightParams flight = HighLogic.CurrentGame?.Parameters?.Flight;
            if (flight == null) return;
            // The current values are saved before being forced on, so RestoreReverts can put back
            // what the player had.
            _origCanLeaveToEditor = flight.CanLeaveToEditor;
            _origCanRestart = flight.CanRestart;
            _origCanQuickLoad = flight.CanQuickLoad;
            _revertsSnapshot = true;
            flight.CanLeaveToEditor = true;
            flight.CanRestart = true;
            flight.CanQuickLoad = true;
        }

        private static void RestoreReverts()
        {
            // Clearing the marker first makes a second call a no-op, so EndSimAndRestore after a
            // failed start does not apply stale values.
            if (!_revertsSnapshot) return;
            _revertsSnapshot = false;
            GameParameters.FlightParams flight = HighLogic.CurrentGame?.Parameters?.Flight;
            if (flight == null) return;
            flight.CanLeaveToEditor = _origCanLeaveToEditor;
            flight.CanRestart = _origCanRestart;
            flight.CanQuickLoad = _origCanQuickLoad;
        }

        internal static string SelfTestReport()
        {
            // Reports the home body and the first other body in FlightGlobals.Bodies order,
            // showing whether each can be simulated.
            CelestialBody home = Planetarium.fetch != null ? Planetarium.fetch.Home : null;
            CelestialBody other = null;
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                if (body != home) { other = body; break; }
            }
            string homeStr = home != null
                ? home.bodyName + "=" + AxeSimulationGate.CanSimulate(home)
                : "n/a";
            string otherStr = other != null
                ? other.bodyName + "=" + AxeSimulationGate.CanSimulate(other) + " (needs " + AxeSimulationGate.GateNodeTitle() + ")"
                : "n/a";
            return "featureEnabled=" + FeatureEnabled + " isSim=" + IsSimulatedFlight
                + " backupPresent=" + AxeSimulationSave.BackupExists()
                + " gate: " + homeStr + ", " + otherStr;
        }
    }
}
