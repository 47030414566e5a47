/*
 * Watches scene loads for the whole session and restores the pre-simulation save when the editor,
 * Space Center or tracking station loads. It acts if a backup file exists or the simulation flag
 * is set, and then hands off to AxeSimulation.EndSimAndRestore.
 */
using UnityEngine;

namespace RPAxe.Simulation
{
    /// <summary>
    /// Handles the cases where the player leaves a simulation without using the sim's own menu — for example
    /// by switching to a non-flight scene. Puts the pre-simulation save back.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class AxeSimulationRestore : MonoBehaviour
    {
        void Awake()
        {
            // Survives scene changes so it can catch the moment a simulation is left.
            DontDestroyOnLoad(this);
            GameEvents.onLevelWasLoaded.Add(OnLevelWasLoaded);
        }

        void OnDestroy()
        {
            GameEvents.onLevelWasLoaded.Remove(OnLevelWasLoaded);
        }

        private void OnLevelWasLoaded(GameScenes scene)
        {
            // Only act on the non-flight scenes a sim can be left through: editor, Space Center, tracking station.
            if (scene != GameScenes.EDITOR && scene != GameScenes.SPACECENTER && scene != GameScenes.TRACKSTATION) return;
            // Either condition is enough; a backup left from an earlier session also triggers a
            // restore.
            if (!AxeSimulationSave.BackupExists() && !AxeSimulation.IsSimulatedFlight) return;

            Debug.Log("[AXE][Sim] Non-flight scene reached mid-simulation — restoring.");
            AxeSimulation.EndSimAndRestore();
        }
    }
}
