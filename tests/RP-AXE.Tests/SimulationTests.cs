/*
 * One test covers a simulated flight from start to finish. It fixes the funds, records the
 * universal time, builds a probe core and opens the simulation window through launcher button 0.
 * It then starts in a 150 periapsis orbit with a 2-day warp, changes the funds in flight and
 * reverts. It checks that the craft, the funds, the time and the written save all match their
 * state from before the simulation.
 */
using System.IO;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace RPAxe.Tests
{
    /// <summary>src/Simulation/: the editor's Simulate button, the simulated flight and the way back to the career.</summary>
    public class SimulationTests
    {
        [Fact]
        public void ASimulatedFlightInOrbitEndsInTheEditorWithTheCraftAndTheCareerAsItWasBefore()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER, frames: 1);
            // Adding the difference sets the funds to exactly 123456; for example, 100000 gets
            // 23456 added.
            Funding.Instance.AddFunds(123456 - Funding.Instance.Funds, TransactionReasons.None);
            // This research is what makes the warp field available in the simulation window.
            ResearchAndDevelopment.Instance.Research("comp_digitalGuidanceComputer"); // the warp field
            double ut = Planetarium.GetUniversalTime();
            run.Scene(GameScenes.EDITOR, frames: 1);
            run.Host.AddPart("standinProbeCore");
            run.Host.RunFrames(2);
            ApplicationLauncher.Instance.buttons[0].SetTrue();
            GUI.Toggle("Start in orbit (otherwise on the launch pad)");
            GUI.Type("Periapsis", "150");
            GUI.Type("Warp forward (days)", "2");
            GUI.Click("Simulate");
            run.Host.RunFrames(100);
            Assert.Equal(Vessel.Situations.ORBITING, FlightGlobals.ActiveVessel.situation);
            Assert.True(FlightGlobals.ActiveVessel.srfSpeed > 1000); // at the orbit's speed
            // Changing the funds to 1000 during the simulation makes the restore to 123456 after
            // the revert a real check.
            Funding.Instance.AddFunds(1000 - Funding.Instance.Funds, TransactionReasons.None);

            GUI.Click("Revert to Editor");
            run.Host.RunFrames(5);
            Assert.Equal("Stand-in Probe Core", EditorLogic.fetch.ship.parts[0].partInfo.title); // the simulated craft back in the editor
            Assert.Contains("Restoring pre-simulation save", run.Output);
            Assert.Equal(123456, Funding.Instance.Funds);
            // A warp of 2 days would move the time by 172800 s, so staying within 60 s of the
            // recorded time shows that the warp was undone.
            Assert.InRange(Planetarium.GetUniversalTime(), ut, ut + 60); // the warp undone
            run.Host.Save();
            string save = File.ReadAllText(run.SavePath);
            Assert.Contains("funds = 123456", save);
            // The save written after the revert must allow autosaving again.
            Assert.Contains("CanAutoSave = True", save);
        }
    }
}
