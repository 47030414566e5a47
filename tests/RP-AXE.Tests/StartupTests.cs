/*
 * Each test checks one start-up job. It starts a GameRun, sometimes enters a scene, and then
 * asserts on the printed output, the static difficulty-preset tables, a singleton, or the save
 * file. Tests that need to check persistence either save or quit, read persistent.sfs before the
 * run is disposed (disposal deletes the save folder), and then start a new GameRun from that text.
 * Tests that build their save text by hand use the same nested GAME and SCENARIO node layout.
 */
using System.IO;
using System.Text.RegularExpressions;
using Strategies;
using UnityEngine;
using Xunit;

namespace RPAxe.Tests
{
    /// <summary>The start-up jobs of src/RP-AXE.cs.</summary>
    public class StartupTests
    {
        [Fact]
        public void HarmonyAppliesThePatchClassesAtStart()
        {
            using var run = new GameRun();
            // The pattern needs a class count with no leading zero, so zero classes would fail the
            // test, and it also needs exactly 0 failed.
            Assert.Matches(new Regex(@"Harmony patches applied: [1-9]\d* class\(es\), 0 failed\."), run.Output);
        }

        [Fact]
        public void BootstrapLogsTheVersionFileOrFallsBackToTheAssembly()
        {
            using var run = new GameRun();
            Assert.Contains("RP-AXE v0.1.0 online.", run.Output);

            string root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(root, "GameData", "RP-AXE"));
            // ApplicationRootPath is pointed at a temporary root that holds only this version
            // file. A bootstrap added afterwards is expected to print the assembly fallback line.
            File.WriteAllText(Path.Combine(root, "GameData", "RP-AXE", "RP-AXE.version"), "{\"VERSION\": {\"MINOR\": 1, \"MAJOR\": 2, \"PATCH\": 3}}");
            KSPUtil.ApplicationRootPath = root;
            new GameObject().AddComponent<AxeBootstrap>();
            Assert.Contains("RP-AXE v0.0.0.0 (assembly) online.", run.Output);
            Directory.Delete(root, true);
        }

        [Fact]
        public void MainMenuFillsThePresetTableFromGameParameters()
        {
            using var run = new GameRun().Scene(GameScenes.MAINMENU, frames: 1);
            Assert.Contains("(4 presets applied)", run.Output);
            // After the main menu, the static Hard preset holds 100000 starting funds.
            Assert.Equal(100000f, GameParameters.DifficultyPresets[GameParameters.Preset.Hard].Career.StartingFunds);
        }

        [Fact]
        public void NewCareerGetsThePresetValuesButOtherModesKeepStock()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            // A new career starts on the Normal preset, whose reputation is 25.
            Assert.Equal(25f, Reputation.CurrentRep); // Normal preset of a new career
            Assert.Equal(100000f, GameParameters.GetDefaultParameters(Game.Modes.CAREER, GameParameters.Preset.Hard).Career.StartingFunds);
            // For sandbox mode the Hard preset keeps the game's starting funds of 0.
            Assert.Equal(0f, GameParameters.GetDefaultParameters(Game.Modes.SANDBOX, GameParameters.Preset.Hard).Career.StartingFunds);
        }

        [Fact]
        public void TipKeysAreSavedWithTheGameAndLoadedBack()
        {
            string save;
            using (var run = new GameRun().Scene(GameScenes.SPACECENTER))
            {
                AxeTipState.Instance.MarkShown("someTip");
                // Quit writes the save, and the file is read before Dispose deletes the save
                // folder.
                run.Host.Quit();
                save = File.ReadAllText(run.SavePath);
            }
            using var again = new GameRun(save).Scene(GameScenes.SPACECENTER);
            Assert.True(AxeTipState.Instance.WasShown("someTip"));
            Assert.False(AxeTipState.Instance.WasShown("otherTip"));
        }

        [Fact]
        public void FundraisingTipOpensOncePerSave()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            run.Scene(GameScenes.MAINMENU).Scene(GameScenes.SPACECENTER);
            // The Space Center is entered twice in one save, so a count of 1 shows the tip does
            // not open again.
            Assert.Equal(1, run.Count("[POPUP] Turning reputation into funds"));
        }

        [Theory]
        [InlineData("rep = 9.5", "isActive = False")]
        [InlineData("rep = 50", "isActive = True")]
        public void FundraisingTipStaysSilentBelowTheThresholdOrWithTheCampaignRunning(string rep, string active)
        {
            // The two cases each stay silent for their own reason: reputation 9.5 is below the
            // threshold with the campaign inactive, and reputation 50 comes with the campaign
            // already active.
            string save = "GAME\n{\nMode = CAREER\nSCENARIO\n{\nname = Reputation\n" + rep + "\n}\n"
                + "SCENARIO\n{\nname = StrategySystem\nSTRATEGY\n{\nname = FundraisingCampaignCfg\n" + active + "\n}\n}\n}\n";
            using var run = new GameRun(save).Scene(GameScenes.SPACECENTER);
            // Checking that the strategy system exists shows that the silence does not come from a
            // missing system.
            Assert.NotNull(StrategySystem.Instance);
            Assert.DoesNotContain("[POPUP]", run.Output);
        }

        [Fact]
        public void F7ClearsTheControlLocks()
        {
            using var run = new GameRun().Scene(GameScenes.FLIGHT);
            InputLockManager.SetControlLock(ControlTypes.All, "stuck");
            run.Host.PressKey(KeyCode.F7);
            run.Host.RunFrames(1);
            // After F7, the lock stack is empty, not only the lock set here.
            Assert.Empty(InputLockManager.lockStack);
        }

        [Fact]
        public void PartLoaderResetsTheEngineUpgradeTooltipCache()
        {
            using var run = new GameRun();
            Assert.Contains("Engine upgrade tooltip cache reset.", run.Output);
        }

        [Fact]
        public void AlwaysMaxDataIsSwitchedOnInTestFlightsSavedSettings()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            run.Host.Save();
            // The \s* lets the flag follow the scenario name across line breaks and indentation.
            Assert.Matches(@"name = TestFlightManagerScenario\s*alwaysMaxData = True", File.ReadAllText(run.SavePath));
        }

        [Fact]
        public void TheMainMenuStartsACareerPastRealismOverhaulsGate()
        {
            using var run = new GameRun();
            run.Host.NewGame(Game.Modes.CAREER);
            Assert.Equal(GameScenes.SPACECENTER, HighLogic.LoadedScene);
            Assert.Equal(Game.Modes.CAREER, HighLogic.CurrentGame?.Mode);
        }

        [Fact]
        public void AirlaunchTipOpensOnceInTheHangarAfterTheResearch()
        {
            using var run = new GameRun().Scene(GameScenes.EDITOR, EditorFacility.SPH);
            // Researching while already in the hangar does not open the tip. It is expected on a
            // later hangar visit, and the VAB visit in between must not show it.
            ResearchAndDevelopment.Instance.Research("flightControl");
            run.Scene(GameScenes.EDITOR, EditorFacility.VAB);
            Assert.DoesNotContain("[POPUP] Airlaunch unlocked", run.Output);
            run.Scene(GameScenes.EDITOR, EditorFacility.SPH).Scene(GameScenes.EDITOR, EditorFacility.SPH);
            Assert.Equal(1, run.Count("[POPUP] Airlaunch unlocked"));
        }

        [Fact]
        public void PartUpgradesUnlockWhenTheirTechIsResearched()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            Assert.False(PartUpgradeManager.Handler.IsUnlocked("standinEngineUpgrade"));
            ResearchAndDevelopment.Instance.Research("basicRocketry");
            Assert.True(PartUpgradeManager.Handler.IsUnlocked("standinEngineUpgrade"));
        }

        [Fact]
        public void EconomySelfTestFindsTheShippedContractsStrategyAndCommitRange()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            // SelfTestReport is a static method with no parameters, called through reflection.
            string report = (string)HarmonyLib.AccessTools.Method(typeof(AxeProgramHandler).Assembly.GetType("RPAxe.AxeEconomySelfTest"), "SelfTestReport").Invoke(null, null);
            Assert.Contains("budget OK", report);
            Assert.Contains("commitRange=[0.5/0.75/1] (AXE's, OK)", report);
            Assert.Contains("rate=125-157 OK", report);
        }

        [Fact]
        public void TrackingStationUpgradeWaitsForItsGateTech()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            run.Host.Facility("TrackingStation");
            run.Host.Upgrade();
            Assert.Contains("level 0/2: [<color=#ff9900>Requires: Basic Rocketry</color>] (disabled)", run.Output);
            var menu = Object.FindObjectOfType<KSP.UI.Screens.KSCFacilityContextMenu>();
            // Calling the button's input handler directly bypasses the greyed-out button. The gate
            // must still refuse the upgrade and show a screen message.
            HarmonyLib.AccessTools.Method(menu.GetType(), "OnUpgradeButtonInput").Invoke(menu, null); // the input itself, past the greyed button
            Assert.Contains("[SCREEN] Tracking Station upgrade requires researching Basic Rocketry.", run.Output);
            Assert.DoesNotContain("upgraded to level", run.Output);
            ResearchAndDevelopment.Instance.Research("basicRocketry");
            run.Host.Facility("TrackingStation");
            run.Host.Upgrade();
            Assert.Contains("SpaceCenter/TrackingStation upgraded to level 1", run.Output);
        }
    }
}
