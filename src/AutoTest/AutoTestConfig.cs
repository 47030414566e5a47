/*
 * Settings of the in-game auto-test. The run is off unless the game is started with -axe-autotest
 * or one of the -axe-autotest-* flags, each of which also turns on its follow-up test. The screens,
 * game mode, save name and timings come from the AXE_AUTOTEST node (GameData/RP-AXE/AutoTest.cfg);
 * a key left out keeps the value below. CareerStarted and SequenceDone live for the process, so
 * each step runs once per game start. AutoTestUtil holds the waits and exits the steps share.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace RPAxe.AutoTest
{
    internal static class AutoTestConfig
    {
        internal const string CmdFlag = "-axe-autotest";
        internal const string KscSwitchFlag = "-axe-autotest-kscswitch";
        internal const string PriceCraftFlag = "-axe-autotest-price";

        private static bool loaded;

        internal static bool Enabled, BiomeTest, KscSwitchTest, PriceCraftTest, AvionicsTest;
        internal static bool CareerStarted, SequenceDone;

        internal static Game.Modes GameMode = Game.Modes.CAREER;
        internal static string SaveName = "axe_autotest";
        internal static string[] Screens = { "RND", "MISSIONCONTROL", "ADMINISTRATION", "ASTRONAUTCOMPLEX" };
        internal static float SettleSeconds = 2f, DwellSeconds = 3f, StepTimeoutSeconds = 30f,
            EnterAttemptSeconds = 5f, QuitDelaySeconds = 3f;
        internal static bool QuitWhenDone = true;

        internal static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            string[] args = Environment.GetCommandLineArgs();
            Enabled = args.Any(a => a.StartsWith(CmdFlag, StringComparison.OrdinalIgnoreCase));
            BiomeTest = HasArg(args, AxeBiomeSelfTest.CmdFlag);
            KscSwitchTest = HasArg(args, KscSwitchFlag);
            PriceCraftTest = HasArg(args, PriceCraftFlag);
            AvionicsTest = HasArg(args, AxeAvionicsFlightTest.CmdFlag);

            ConfigNode node = GameDatabase.Instance.GetConfigNodes("AXE_AUTOTEST").FirstOrDefault();
            if (node == null) return;
            node.TryGetEnum("gameMode", ref GameMode, GameMode);
            node.TryGetValue("saveName", ref SaveName);
            string screens = node.GetValue("screens");
            if (!string.IsNullOrEmpty(screens))
                Screens = screens.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            node.TryGetValue("settleSeconds", ref SettleSeconds);
            node.TryGetValue("dwellSeconds", ref DwellSeconds);
            node.TryGetValue("stepTimeoutSeconds", ref StepTimeoutSeconds);
            node.TryGetValue("enterAttemptSeconds", ref EnterAttemptSeconds);
            node.TryGetValue("quitDelaySeconds", ref QuitDelaySeconds);
            node.TryGetValue("quitWhenDone", ref QuitWhenDone);
        }

        private static bool HasArg(string[] args, string flag) =>
            args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
    }

    internal static class AutoTestUtil
    {
        /// <summary>Waits the given real seconds, one frame at a time; the game's time scale has no effect.</summary>
        internal static IEnumerator Dwell(float seconds)
        {
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
                yield return null;
        }

        /// <summary>Closes every popup dialog open now, so none sits over a building window.</summary>
        internal static void DismissPopups() => PopupDialog.ClearPopUps();

        /// <summary>Ends the game process without the save on the way out.</summary>
        internal static void HardQuit()
        {
            Debug.Log("[AXE][AutoTest] quitting.");
            Application.Quit();
        }
    }
}
