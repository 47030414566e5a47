/*
 * The Space Center screens the auto-test can visit, by key: the building to enter, the screen
 * object that exists while the screen is open (its BtnExit closes it), and the game systems it
 * needs to be ready first.
 */
using System;
using KSP.UI.Screens;

namespace RPAxe.AutoTest
{
    internal class ScreenDef
    {
        internal string Key;
        internal Type Building;
        internal Type Despawner;
        internal bool NeedsRnD;
        internal bool NeedsContracts;
    }

    internal static class ScreenRegistry
    {
        private static readonly ScreenDef[] Screens =
        {
            new ScreenDef { Key = "RND", Building = typeof(RnDBuilding), Despawner = typeof(RDController), NeedsRnD = true },
            new ScreenDef { Key = "MISSIONCONTROL", Building = typeof(MissionControlBuilding), Despawner = typeof(MissionControl), NeedsContracts = true },
            new ScreenDef { Key = "ADMINISTRATION", Building = typeof(AdministrationFacility), Despawner = typeof(Administration) },
            new ScreenDef { Key = "ASTRONAUTCOMPLEX", Building = typeof(CrewFacility), Despawner = typeof(AstronautComplex) },
        };

        /// <summary>The screen of this key, ignoring case, or null when there is none.</summary>
        internal static ScreenDef Resolve(string key) =>
            Array.Find(Screens, s => string.Equals(s.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
