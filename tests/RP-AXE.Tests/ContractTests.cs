/*
 * Each test starts a fresh GameRun, drives scenes, contracts and the flight through its Host, and
 * asserts on the captured console output or on singletons such as AxeProgramHandler,
 * ContractSystem and ResearchAndDevelopment. Output only grows during a run, so a Contains check
 * passes if the text appeared at any point, and a DoesNotContain check covers everything printed
 * so far. Fly and Land are shared setup. Fly starts the Sounding program, works through the offers
 * until the wanted contract type is offered, accepts it and launches the parts. Land flies the
 * active vessel at a chosen vertical speed and then sets it down.
 */
using System.Linq;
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
            using var run = new GameRun();
            // Emptying the static list before the first Space Center visit makes the first
            // visibility sync report zero types, so the test can then check that a type added
            // later is still counted.
            ContractType.AllContractTypes.Clear();
            run.Scene(GameScenes.SPACECENTER);
            Assert.Contains("0 contract type(s) visible, 0 hidden", run.Output);
            // ContractType.AllContractTypes is static and outlives this GameRun, which is why the
            // finally block clears it again.
            ContractType.AllContractTypes.Add(new ContractType { name = "standinUnrestricted" });
            try
            {
                // A trip to the editor and back enters the Space Center a second time, which
                // prints a new count line that now includes the added type.
                run.Scene(GameScenes.EDITOR).Scene(GameScenes.SPACECENTER);
                Assert.Contains("1 contract type(s) visible, 0 hidden", run.Output);
            }
            finally { ContractType.AllContractTypes.Clear(); }
        }

        [Fact]
        public void AcceptedCharterActivatesItsProgramAndTakesOnItsFirstFlightKeptInTheSave()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            // Eight contract types are expected, each one loaded by its factory from its config
            // node.
            Assert.Contains("8 contract type(s) loaded", run.Output); // each factory loads its node, optional values left out
            run.Host.Contract("AXE_Begin_Sounding").Accept();
            // Two frames give the accepted charter time to take effect before the program state is
            // read.
            run.Host.RunFrames(2);
            Assert.True(AxeProgramHandler.Instance.IsActive("Sounding"));
            Assert.Contains("Reputation: +10 (ContractReward)", run.Output); // linear gains: the game's curves are flattened
            // Declining this offer checks that the charter's first flight still stays active
            // across the scene change that follows.
            run.Host.Contract("AXE_Sounding_Avionics").Decline();
            run.Scene(GameScenes.EDITOR).Scene(GameScenes.SPACECENTER);
            run.Host.ListContracts();
            Assert.Contains("[CONTRACT] AXE_Sounding_Downrange (Active) Fly downrange: Fly 10 km downrange [Incomplete]", run.Output); // accepted with the charter
            Assert.DoesNotContain("[CONTRACT] AXE_Begin_Sounding", run.Output); // completed once, its limit
        }

        [Fact]
        public void ACompletedConclusionContractInTheSaveConcludesItsProgram()
        {
            // The minimal save marks Sounding as active and holds one finished ConfiguredContract
            // of subtype AXE_Complete_Sounding in the Completed state. Loading this save alone is
            // enough for the program to count as concluded.
            string save = "GAME\n{\nMode = CAREER\nSCENARIO\n{\nname = AxeProgramHandler\nactiveProgram = Sounding\n}\n"
                + "SCENARIO\n{\nname = ContractSystem\nCONTRACT_FINISHED\n{\ntype = ConfiguredContract\nstate = Completed\nsubtype = AXE_Complete_Sounding\n"
                + "PARAM\n{\nname = AxeAlwaysComplete\nstate = Complete\n}\n}\n}\n}\n";
            using var run = new GameRun(save).Scene(GameScenes.SPACECENTER);
            Assert.Contains("Program Sounding has a completed conclusion contract", run.Output);
            Assert.True(AxeProgramHandler.Instance.IsConcluded("Sounding"));
        }

        [Fact]
        public void AFactoryValueMayCallTheRegisteredPayloadFunctionAndABadValueRefusesTheNode()
        {
            using var run = new GameRun();
            var factory = new RPAxe.Contracts.DownrangeDistanceFactory();
            var node = new ConfigNode("PARAMETER");
            // The value is an expression that names a registered function and is evaluated at
            // Load. Here it yields 0.1 km, as the title on the next line shows.
            node.AddValue("distance", "RP1CommsPayload()");
            Assert.True(factory.Load(node));
            Assert.Equal("Fly 0.1 km downrange", factory.Generate(null).Title);
            // A negative distance such as -5 makes Load return false.
            node.SetValue("distance", "-5");
            Assert.False(factory.Load(node));
        }

        [Fact]
        public void ASteepLandingLeavesTheLandingContractOpenAndAShallowOneCompletesIt()
        {
            using var run = Fly("AXE_Sounding_Landing", "standinProbeCore");
            // Both landings happen in the same flight. The first one, at -50 m/s vertical, must
            // leave the contract open so that the second, at -1 m/s, can still complete it.
            Land(run, "-50");
            Assert.DoesNotContain("Contract completed: Land horizontally", run.Output);
            Land(run, "-1");
            Assert.Contains("Contract completed: Land horizontally", run.Output);
        }

        [Fact]
        public void TheSamplesContractWaitsForTheExperimentsData()
        {
            using var run = Fly("AXE_Sounding_Samples", "standinProbeCore", "standinThermometer");
            run.Host.RunFrames(200);
            Assert.DoesNotContain("Contract completed: Bring back temperature data", run.Output);
            run.Host.Event("standinThermometer", "Run experiment");
            // Leaving the flight and returning reloads it from the save, so the experiment's data
            // has to survive that save and load.
            run.Scene(GameScenes.SPACECENTER).Scene(GameScenes.FLIGHT); // the data kept in the saved flight
            run.Host.RunFrames(200);
            Assert.Contains("Contract completed: Bring back temperature data", run.Output);
        }

        [Fact]
        public void TheAvionicsContractCompletesOnceTheCoresGuidanceIsResearched()
        {
            using var run = Fly("AXE_Sounding_Avionics", "standinProbeCore");
            run.Host.RunFrames(60);
            Assert.DoesNotContain("Contract completed: Fly under avionics control", run.Output);
            // The tech is researched mid-flight. The next 60 frames show that the parameter is
            // checked again while flying, not only at launch.
            ResearchAndDevelopment.Instance.Research("gnc_postWarAvionics");
            run.Host.RunFrames(60);
            Assert.Contains("Contract completed: Fly under avionics control", run.Output);
        }

        /// <summary>The Sounding program started, the other offers declined until this one is accepted, and these parts launched.</summary>
        private static GameRun Fly(string contractType, params string[] parts)
        {
            var run = new GameRun().Scene(GameScenes.SPACECENTER);
            run.Host.Contract("AXE_Begin_Sounding").Accept();
            run.Host.RunFrames(2);
            var system = global::Contracts.ContractSystem.Instance;
            // Each pass declines one offer and runs a frame so that new offers can appear. If no
            // Offered contract is left before the wanted type turns up, First throws an
            // InvalidOperationException.
            while (!system.Contracts.Any(c => (c as ConfiguredContract)?.subType == contractType))
            {
                system.Contracts.First(c => c.ContractState == global::Contracts.Contract.State.Offered).Decline();
                run.Host.RunFrames(1);
            }
            run.Host.Contract(contractType).Accept();
            // Launch builds the parts in the VAB, calls goForLaunch and runs one frame of flight.
            return run.Launch(parts);
        }

        [Fact]
        public void OffersFollowTheMissionControlLevel()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            run.Host.Facility("MissionControl");
            run.Host.Upgrade();
            // Entering the Space Center again after the upgrade is what prints the flattened
            // tier-limit line.
            run.Scene(GameScenes.SPACECENTER);
            Assert.Contains("[AXE] Contract tier limits flattened to 4.", run.Output);
            run.Host.Contract("AXE_Begin_Sounding").Accept();
            run.Host.RunFrames(2);
            // Exactly four offers are expected once the charter is accepted, which matches the
            // limit of 4 printed above.
            Assert.Equal(4, global::Contracts.ContractSystem.Instance.Contracts.Count(c => c.ContractState == global::Contracts.Contract.State.Offered));
        }

        private static void Land(GameRun run, string verticalSpeed)
        {
            // The vessel flies at 100 m/s for 60 frames so that its speeds are sampled before it
            // is marked as landed.
            run.Host.SetVessel("situation", "FLYING");
            run.Host.SetVessel("speed", "100");
            run.Host.SetVessel("vspeed", verticalSpeed);
            run.Host.RunFrames(60);
            run.Host.SetVessel("situation", "LANDED");
            run.Host.RunFrames(60);
        }
    }
}
