// Stand-in for the Realism Overhaul plug-in: its main-menu patch, which refuses to start a Career or
// Science game unless its career override is set. Called members only.
using HarmonyLib;
using UnityEngine;

namespace RealismOverhaul.Harmony
{
    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.CreateAndStartGame))]
    public static class PatchMainMenu
    {
        private static bool _overrideCareer;

        private static bool Prefix(Game.Modes mode)
        {
            if (mode == Game.Modes.SANDBOX || _overrideCareer)
                return true;
            Debug.Log("Realism Overhaul: " + mode + " games are turned off; start a Sandbox game.");
            return false;
        }
    }

    /// <summary>Applies the plug-in's patches as the game loads it.</summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class Loader : MonoBehaviour
    {
        private void Awake() => new HarmonyLib.Harmony("RealismOverhaul").PatchAll(typeof(Loader).Assembly);
    }
}
