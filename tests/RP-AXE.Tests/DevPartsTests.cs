using KSP.UI.Screens;
using Xunit;

namespace RPAxe.Tests
{
    /// <summary>src/DevParts/: the editor's dev-parts switch and the launch gate for unpaid parts.</summary>
    public class DevPartsTests
    {
        [Fact]
        public void UnpaidPartsHoldTheLaunchUntilTheyArePaid()
        {
            using var run = new GameRun().Scene(GameScenes.EDITOR);
            ApplicationLauncher.Instance.buttons[1].SetTrue();
            Assert.Contains("standinEngine (experimental)", run.Output); // the part list offers it
            run.Host.AddPart("standinEngine");
            double funds = Funding.Instance.Funds;
            EditorLogic.fetch.goForLaunch();
            run.Host.RunFrames(2);
            Assert.Equal(GameScenes.EDITOR, HighLogic.LoadedScene);
            Assert.Contains("[POPUP] Unpaid parts", run.Output);

            run.Host.Choose("Unlock");
            run.Host.RunFrames(2);
            Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
            Assert.Equal(funds - 2000, Funding.Instance.Funds); // its sister part bought with it at no charge
            run.Scene(GameScenes.EDITOR); // the purchase is kept in the save
            Assert.Contains(PartLoader.getPartInfoByName("standinEngine"), ResearchAndDevelopment.Instance.GetTechState("start").partsPurchased);
            Assert.Contains(PartLoader.getPartInfoByName("standinVacuumEngine"), ResearchAndDevelopment.Instance.GetTechState("start").partsPurchased);
        }
    }
}
