using Xunit;

namespace RPAxe.Tests
{
    /// <summary>src/RnD/: the R&D building's tree, laid out and highlighted by the plug-in.</summary>
    public class RnDTests
    {
        [Fact]
        public void TheTreeIsLaidOutInDisciplineBandsASelectionLightsItsLineageAndItsPanelResearches()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            run.Host.Enter("ResearchAndDevelopment");
            Assert.Contains("start at (-2600, 2255) RESEARCHED, tile #2FA25FFF: Start", run.Output); // done colour, its parts in the tooltip
            Assert.Contains("basicRocketry at (-2400, 2255) RESEARCHABLE, tile #D9822BFF", run.Output); // rocketry band, tier 2
            Assert.Contains("shd_basicAvionics at (-2200, 80) HIDDEN, tile #78869480", run.Output); // avionics band, neither parent researched
            Assert.Contains("render-port: dashed 2 OR (anyToUnlock) edges", run.Output); // its two lines: either parent opens it
            Assert.Contains("Basic Rocketry\n\n<b>Experiments:</b>\nTemperature Scan — 5 science", run.Output); // the node's tooltip

            run.Host.Hover("gnc_postWarAvionics"); // the pointer over a tile lights its lineage too
            Assert.Contains("basicRocketry at (-2400, 2255) RESEARCHABLE, tile #D9822B1F", run.Output.Substring(run.Output.LastIndexOf("[RND]")));
            run.Host.Hover("none");

            run.Host.Node("flightControl");
            string tree = run.Output.Substring(run.Output.LastIndexOf("[RND]"));
            Assert.Contains("start at (-2600, 2255) RESEARCHED, tile #2FA25FFF", tree); // a researched ancestor keeps the done colour
            Assert.Contains("gnc_postWarAvionics at (-2400, 80) RESEARCHABLE, tile #4A90D91F", tree); // outside the lineage: ghosted
            UnityEngine.GUI.Click("Research"); // refused: its parent is not researched
            Assert.Equal(RDTech.State.Unavailable, ResearchAndDevelopment.GetTechnologyState("flightControl"));
            run.Host.Press(); // a click off the tree clears the selection
            Assert.Contains("gnc_postWarAvionics at (-2400, 80) RESEARCHABLE, tile #4A90D9FF", run.Output.Substring(run.Output.LastIndexOf("[RND]")));

            run.Host.Node("basicRocketry");
            UnityEngine.GUI.Click("Research"); // from the node's panel, through the career's research
            run.Host.RunFrames(1);
            run.Host.Node("flightControl");
            Assert.Contains("Part upgrade standinEngineUpgrade unlocked", run.Output);
            Assert.Contains("basicRocketry at (-2400, 2255) RESEARCHED, tile #2FA25FFF", run.Output.Substring(run.Output.LastIndexOf("[RND]")));
            Assert.Contains("shd_basicAvionics at (-2200, 80) RESEARCHABLE", run.Output.Substring(run.Output.LastIndexOf("[RND]"))); // one parent is enough
        }
    }
}
