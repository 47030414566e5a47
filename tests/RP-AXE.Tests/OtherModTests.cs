/*
 * These tests check the plug-in's effect on the editor screens and on other plug-ins' modules: the
 * engineer's report, part info, the heat-shield menu, a propeller engine, Kerbalism's planner and
 * flight supplies, resource units, and Real Fuels engine configs. Each test builds or launches
 * parts through GameRun and matches lines in the printed output, or reads a module's state
 * directly. The last test uses three GameRun instances to show that an unlocked engine config is
 * stored in its own save and is not shared with a new career.
 */
using System.IO;
using RealFuels;
using UnityEngine;
using Xunit;

namespace RPAxe.Tests
{
    /// <summary>The plug-in's hooks into the game's editor screens and the other plug-ins, on their stand-ins.</summary>
    public class OtherModTests
    {
        [Fact]
        public void TheEngineersReportChecksTheCraftForAControlSource()
        {
            using var run = new GameRun().Build("standinFuelTank");
            Assert.Contains("Engineer's report: No control sources", run.Output);
        }

        [Fact]
        public void ThePlugInsPartModulesGiveTheirInfo()
        {
            using var run = new GameRun().Build("standinLabPackage", "standinDecoupler");
            Assert.Contains("Added Stand-in Lab Package: Materials Lab Experiment Package", run.Output);
            Assert.Contains("Added Stand-in Decoupler: Part is not rated for reentry!", run.Output);
        }

        [Fact]
        public void TheHeatShieldMenuOffersItsTypeOnlyWithAChoiceAndIsRebuiltOnlyWhenATypeIsApplied()
        {
            using var run = new GameRun().Scene(GameScenes.EDITOR);
            run.Host.AddPart("standinHeatShield");
            run.Host.Menu("standinHeatShield");
            // With one heat-shield preset researched there is nothing to choose, so the menu has
            // no type field.
            Assert.DoesNotContain("Heat shield type", run.Output); // one preset researched
            ResearchAndDevelopment.Instance.Research("supersonicFlight");
            // Re-entering the editor after the research lets a newly added heat shield see two
            // presets.
            run.Scene(GameScenes.EDITOR);
            run.Host.AddPart("standinHeatShield");
            run.Host.Menu("standinHeatShield");
            run.Host.AddPart("standinFuelTank");
            // Adding an unrelated part must not rebuild the heat shield's menu. Only applying a
            // type does that.
            Assert.DoesNotContain("menu of Stand-in Heat Shield rebuilt", run.Output);
            run.Host.Tweak("standinHeatShield", "Heat shield type", "PICA");
            Assert.Contains("menu of Stand-in Heat Shield rebuilt", run.Output);
        }

        [Fact]
        public void APropellerAtRestSpinsUpOnceTheThrottleIsOpened()
        {
            using var run = new GameRun().Launch("standinPropEngine");
            run.Host.SetVessel("throttle", "1");
            run.Host.RunFrames(50);
            // The propeller is read from the root part, which is the only part launched. After 50
            // frames at full throttle it must be turning faster than 100 RPM.
            Assert.True(((AJE.ModuleEnginesAJEPropeller)FlightGlobals.ActiveVessel.rootPart.Modules["ModuleEnginesAJEPropeller"]).propRPM > 100f);
        }

        [Fact]
        public void KerbalismShowsElectricChargeRatesInWatts()
        {
            using var run = new GameRun();
            // Reloading after the main menu's patches makes the solar panel's info show watts.
            run.Host.Reload(); // the parts' info built again after the main menu's patches
            run.Build("standinFixedProbe", "standinSolarPanel", "standinFuelTank");
            Assert.Contains("Added Stand-in Solar Panel: Electric Charge: 50 W", run.Output);
            // The planner sees 50 W of production against 10 W of consumption. In flight this
            // leaves the 40 W net that the supplies line reports below.
            Assert.Contains("[KERBALISM] planner: consumption 10 W, production 50 W, duration perpetual, Kerosene 400, Lqd Oxygen 600 (produced 50 W, consumed 10 W)", run.Output);
            EditorLogic.fetch.goForLaunch();
            run.Host.RunFrames(3);
            Assert.Contains("[KERBALISM] supplies: Electric Charge 40 W, Kerosene none", run.Output);
            run.Host.Menu("standinSolarPanel");
            Assert.Contains("Solar panel: 50 W", run.Output);
        }

        [Fact]
        public void TheEditorsResourceRowsShowTheirUnits()
        {
            using var run = new GameRun().Build("standinFixedProbe");
            run.Host.Menu("standinFixedProbe");
            // The electric-charge row shows both its amount and its maximum as 50 kJ.
            Assert.Contains("Electric Charge\n  50 kJ\n  50 kJ", run.Output);
        }

        [Fact]
        public void AnUnpaidEngineConfigIsRefusedUntilUnlockedAndTheModeSwitchSaysWhatItNeeds()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            ResearchAndDevelopment.Instance.Research("basicRocketry");
            run.Scene(GameScenes.EDITOR);
            run.Host.AddPart("standinEngine");
            // One frame lets the engine's modules finish setting up before its events are fired.
            run.Host.RunFrames(1);
            run.Host.Event("standinEngine", "Switch mode");
            Assert.Contains("Switch mode needs the Nuclear configuration (this engine is on Kerolox).", run.Output);
            run.Host.Event("standinEngine", "Engine configs");
            GUI.Click("Nuclear");
            run.Host.RunFrames(1);
            // The first click on the unpaid config is refused with its 8,000-fund cost. The config
            // is only applied after the unlock is bought and Nuclear is clicked again.
            Assert.Contains("Unlock this configuration first — 8,000 funds", run.Output);
            GUI.Click("Unlock Nuclear for 8,000");
            run.Host.RunFrames(1);
            GUI.Click("Nuclear");
            run.Host.RunFrames(1);
            Assert.Contains("Real Fuels: Stand-in Engine runs on Nuclear", run.Output);

            // Saving writes the unlock to this run's save file, which is read again on the line
            // after the new career is checked.
            run.Scene(GameScenes.SPACECENTER).Host.Save();
            // A run with no save text starts a new career, in which Nuclear must still be locked.
            using (new GameRun().Scene(GameScenes.SPACECENTER)) // a new career
                Assert.False(EntryCostManager.Instance.ConfigUnlocked("Nuclear"));
            using var again = new GameRun(File.ReadAllText(run.SavePath)).Scene(GameScenes.SPACECENTER); // the same save started again
            Assert.True(EntryCostManager.Instance.ConfigUnlocked("Nuclear"));
        }
    }
}
