/*
 * The parts not rated for reentry in the current flight, registered by ModuleNonReentryRated while
 * they exist.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RPAxe
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class AxeThermoChanger : MonoBehaviour
    {
        public static AxeThermoChanger Instance { get; private set; }

        private readonly HashSet<Part> _parts = new HashSet<Part>();

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void RegisterPart(Part part) => _parts.Add(part);

        public void UnregisterPart(Part part) => _parts.Remove(part);
    }
}
