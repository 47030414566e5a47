/*
 * Keeps the last editor settings in a config file inside the current save's folder. Load reads the
 * file once per save folder, Capture copies new values into the static fields and marks them dirty
 * only when something changed, and Save writes the file only when dirty. ResolveBody turns the
 * stored name back into a body the gate still allows.
 */
using System;
using System.IO;
using UnityEngine;

namespace RPAxe.Simulation
{
    /// <summary>
    /// Remembers the last simulation settings per save game in a small config file inside the save folder.
    /// </summary>
    internal static class AxeSimulationPrefs
    {
        private const string NodeName = "AXE_SIM_PREFS";
        private const string FileName = "AXE_sim_prefs.cfg";

        /// <summary>
        /// Numeric settings are kept as the raw text the player typed, not as parsed numbers.
        /// </summary>
        public static string BodyName = "";
        public static bool InOrbit;
        public static string Pe = "200";
        public static string Ap = "200";
        public static string Inc = "0";
        public static string Delay = "0";
        public static string Warp = "0";

        /// <summary>
        /// The save folder last loaded; a different folder causes a fresh read.
        /// </summary>
        private static string _loadedFor;
        private static bool _dirty;

        private static string FilePath
        {
            get
            {
                string folder = HighLogic.SaveFolder;
                // With no save folder, both Load and Save do nothing.
                if (string.IsNullOrEmpty(folder)) return null;
                return Path.Combine(KSPUtil.ApplicationRootPath + "saves/" + folder, FileName);
            }
        }

        public static void Load()
        {
            string folder = HighLogic.SaveFolder ?? "";
            // Loading is skipped while the save folder is unchanged, so the values in memory win
            // over the file.
            if (_loadedFor == folder) return;
            // The folder is marked as loaded before reading, so a missing or unreadable file is
            // not tried again for this save.
            _loadedFor = folder;
            _dirty = false;
            try
            {
                string path = FilePath;
                if (path == null || !File.Exists(path)) return;
                ConfigNode node = ConfigNode.Load(path)?.GetNode(NodeName);
                if (node == null) return;
                // TryGetValue leaves a field unchanged when its key is missing, so defaults or
                // earlier values remain.
                node.TryGetValue("body", ref BodyName);
                node.TryGetValue("inOrbit", ref InOrbit);
                node.TryGetValue("periapsisKm", ref Pe);
                node.TryGetValue("apoapsisKm", ref Ap);
                node.TryGetValue("inclinationDeg", ref Inc);
                node.TryGetValue("padDelaySec", ref Delay);
                node.TryGetValue("warpDays", ref Warp);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[AXE][Sim] could not read remembered settings, using defaults: " + e.Message);
            }
        }

        public static void Capture(CelestialBody body, bool inOrbit, string pe, string ap, string inc, string delay, string warp)
        {
            string name = body != null ? body.bodyName : "";
            // Any single difference marks the data dirty; identical input leaves the flag alone,
            // so Save skips the write.
            if (name != BodyName || inOrbit != InOrbit || pe != Pe || ap != Ap || inc != Inc || delay != Delay || warp != Warp)
                _dirty = true;
            BodyName = name;
            InOrbit = inOrbit;
            Pe = pe;
            Ap = ap;
            Inc = inc;
            Delay = delay;
            Warp = warp;
        }

        public static void Save()
        {
            if (!_dirty) return;
            try
            {
                string path = FilePath;
                if (path == null) return;
                var root = new ConfigNode();
                ConfigNode node = root.AddNode(NodeName);
                node.AddValue("body", BodyName ?? "");
                node.AddValue("inOrbit", InOrbit);
                node.AddValue("periapsisKm", Pe ?? "");
                node.AddValue("apoapsisKm", Ap ?? "");
                node.AddValue("inclinationDeg", Inc ?? "");
                node.AddValue("padDelaySec", Delay ?? "");
                node.AddValue("warpDays", Warp ?? "");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                root.Save(path);
                // The flag is cleared only after a successful write, so a failed write is
                // attempted again on the next Save.
                _dirty = false;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[AXE][Sim] could not write remembered settings: " + e.Message);
            }
        }

        /// <summary>The remembered world if it can still be simulated, otherwise the home world.</summary>
        public static CelestialBody ResolveBody()
        {
            CelestialBody home = Planetarium.fetch != null ? Planetarium.fetch.Home : null;
            // An empty name or no body list falls back to home, as do an unknown name and a body
            // the gate now blocks.
            if (string.IsNullOrEmpty(BodyName) || FlightGlobals.Bodies == null) return home;
            foreach (var b in FlightGlobals.Bodies)
            {
                if (b.bodyName == BodyName)
                    return AxeSimulationGate.CanSimulate(b) ? b : home;
            }
            return home;
        }
    }
}
