/*
 * Snapshots the game before a simulation and puts it back afterwards. MakeBackup writes a named
 * save beside persistent.sfs. Restore removes the input locks, clears flight's persistent id sets,
 * copies the backup over persistent.sfs, loads and starts it in place of the simulated game, and
 * then archives the backup. Quicksave and
 * quickload are blocked during a simulation with control locks keyed by fixed ids.
 */
using System.IO;
using UnityEngine;

namespace RPAxe.Simulation
{
    /// <summary>
    /// Save-file level sandbox: snapshot the game before a sim, then put it back by copying the snapshot over
    /// persistent.sfs.
    /// </summary>
    internal static class AxeSimulationSave
    {
        private const string BackupName = "AXE_sim_backup";

        // Input-lock ids that block quicksave and quickload during a sim.
        private const string QsLock = "AXESimQuicksaveLock";
        private const string QlLock = "AXESimQuickloadLock";

        private static string SaveDir { get { return KSPUtil.ApplicationRootPath + "saves/" + HighLogic.SaveFolder; } }
        private static string BackupPath { get { return SaveDir + "/" + BackupName + ".sfs"; } }
        private static string PersistentPath { get { return SaveDir + "/persistent.sfs"; } }

        /// <summary>A backup from a previous sim that was never put back still exists.</summary>
        public static bool BackupExists()
        {
            return File.Exists(BackupPath);
        }

        public static void MakeBackup()
        {
            Debug.Log("[AXE][Sim] Writing pre-simulation backup save.");
            // The backup is an ordinary save written into the current save folder under
            // BackupName.
            GamePersistence.SaveGame(BackupName, HighLogic.SaveFolder, SaveMode.OVERWRITE);
        }

        /// <summary>
        /// Copy the snapshot over persistent.sfs, load it, then archive the backup.
        /// </summary>
        public static void Restore()
        {
            DisableSimLocks();

            if (FlightGlobals.fetch != null)
            {
                // Clearing these sets keeps ids registered during the simulation out of the
                // restored game.
                FlightGlobals.PersistentVesselIds.Clear();
                FlightGlobals.PersistentLoadedPartIds.Clear();
                FlightGlobals.PersistentUnloadedPartIds.Clear();
            }

            try
            {
                Debug.Log("[AXE][Sim] Restoring pre-simulation save (swapping persistent.sfs).");
                File.Copy(BackupPath, PersistentPath, true);
                var game = GamePersistence.LoadGame(BackupName, HighLogic.SaveFolder, true, false);
                // Listeners of the post-load event are notified with the restored game's config;
                // the restored game then replaces the simulated one, reloading this scene from it.
                if (game != null) GameEvents.onGameStatePostLoad.Fire(game.config);
                if (game != null) { game.startScene = HighLogic.LoadedScene; game.Start(); }
            }
            catch (System.Exception e)
            {
                Debug.LogError("[AXE][Sim] Restore failed: " + e + "\nYour pre-sim save is at " + BackupPath + " — copy it over persistent.sfs manually if needed.");
            }

            // The backup is archived even after a failed load, so it remains available in the
            // Backup folder.
            DeleteBackup();
        }

        /// <summary>
        /// Move the snapshot into the save's Backup folder. The archived copy remains recoverable.
        /// </summary>
        public static void DeleteBackup()
        {
            try
            {
                if (!File.Exists(BackupPath)) return;
                string dir = SaveDir + "/Backup";
                Directory.CreateDirectory(dir);
                string dest = dir + "/" + BackupName + ".sfs";
                // An older archived copy is deleted first, so the move can replace it.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(BackupPath, dest);
            }
            catch (System.Exception e)
            {
                Debug.LogError("[AXE][Sim] archiving backup failed: " + e);
            }
        }

        public static void EnableSimLocks()
        {
            InputLockManager.SetControlLock(ControlTypes.QUICKSAVE, QsLock);
            InputLockManager.SetControlLock(ControlTypes.QUICKLOAD, QlLock);
        }

        public static void DisableSimLocks()
        {
            // Removing by the same ids used in EnableSimLocks lifts exactly these two locks.
            InputLockManager.RemoveControlLock(QsLock);
            InputLockManager.RemoveControlLock(QlLock);
        }
    }
}
