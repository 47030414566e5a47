using ContractConfigurator;
using Xunit;

namespace RPAxe.Tests
{
    /// <summary>src/Contracts/ and the Mission Control visibility of contract types.</summary>
    public class ContractTests
    {
        [Fact]
        public void ContractTypesLoadedAfterAFirstEmptySyncAreStillSwitchedByPrograms()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            Assert.Contains("0 contract type(s) visible, 0 hidden", run.Output);
            ContractType.AllContractTypes.Add(new ContractType { name = "standinUnrestricted" });
            try
            {
                run.Scene(GameScenes.EDITOR).Scene(GameScenes.SPACECENTER);
                Assert.Contains("1 contract type(s) visible, 0 hidden", run.Output);
            }
            finally { ContractType.AllContractTypes.Clear(); }
        }
    }
}
