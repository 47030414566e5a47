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
        public void SimulatedFlightEndsWithTheCareerAsItWasBefore()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER, frames: 1);
            Funding.Instance.AddFunds(123456 - Funding.Instance.Funds, TransactionReasons.None);
            run.Scene(GameScenes.EDITOR, frames: 1);
            run.Host.AddPart("standinProbeCore");
            run.Host.RunFrames(2);
            ApplicationLauncher.Instance.buttons[0].SetTrue();
            GUI.Click("Simulate");
            run.Host.RunFrames(5);
            Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
            Funding.Instance.AddFunds(1000 - Funding.Instance.Funds, TransactionReasons.None);

            GUI.Click("Revert to Editor");
            run.Host.RunFrames(5);
            Assert.Equal(GameScenes.EDITOR, HighLogic.LoadedScene);
            Assert.Contains("Restoring pre-simulation save", run.Output);
            Assert.Equal(123456, Funding.Instance.Funds);
            run.Host.Save();
            string save = File.ReadAllText(run.SavePath);
            Assert.Contains("funds = 123456", save);
            Assert.Contains("CanAutoSave = True", save);
        }
    }
}
