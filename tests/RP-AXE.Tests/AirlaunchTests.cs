/*
 * Drives a game from the space center into the SPH and through the launch dialog's Airlaunch path,
 * then checks the vessel, the funds and the log after set numbers of frames. Each test builds its
 * hangar with Hangar, which researches flightControl before the editor opens. The dialog is then
 * worked by its field and button labels. The frame counts decide how far the countdown has run at
 * each assertion.
 */
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace RPAxe.Tests
{
    /// <summary>src/Airlaunch/: the hangar's airlaunch window, the flight's release and the unpaid-parts gate before it.</summary>
    public class AirlaunchTests
    {
        [Fact]
        public void AirlaunchReleasesTheCraftAtTheChosenAltitudeAndSpeedAndARevertRepeatsIt()
        {
            // No dev parts here, so no unpaid-parts gate comes between the click and the release.
            using var run = Hangar(false, "standinProbeCore");
            // Funds are read before launch so that the 5000 charged for the airlaunch can be
            // checked after release.
            double funds = Funding.Instance.Funds;
            EditorLogic.fetch.goForLaunch();
            GUI.Type("Altitude (m)", "8000");
            GUI.Type("Velocity (m/s)", "200");
            GUI.Type("Downrange (km)", "50");
            GUI.Type("Bearing from site (°)", "0");
            GUI.Click("Airlaunch");
            // 300 frames leave the countdown still running, and the next 400 carry it past
            // release, so both checks depend on these counts.
            run.Host.RunFrames(300);
            Assert.Equal(Vessel.Situations.PRELAUNCH, FlightGlobals.ActiveVessel.situation); // held packed through the countdown
            run.Host.RunFrames(400);
            Assert.Equal(funds - 5000, Funding.Instance.Funds);
            Vessel v = FlightGlobals.ActiveVessel;
            Assert.Equal(Vessel.Situations.FLYING, v.situation);
            Assert.InRange(v.altitude, 7950, 8050); // held on a straight track for the countdown
            Assert.InRange(v.latitude, 4.5, 5); // 50 km north of the site near the equator
            Assert.Equal(200, v.srfSpeed, 0);

            // A revert to launch runs the same airlaunch again, so after 700 frames the vessel is
            // back near the chosen altitude and the log names the repeat.
            FlightDriver.RevertToLaunch();
            run.Host.RunFrames(700);
            Assert.Contains("reverted to launch -> repeating airlaunch", run.Output);
            Assert.InRange(FlightGlobals.ActiveVessel.altitude, 7950, 8050);
        }

        [Fact]
        public void AnAirlaunchSentBackByTheUnpaidPartsGateIsDisarmedAndTheRunwayThenLaunchesFromTheGround()
        {
            // With dev parts on, the engine is unpaid, so the Airlaunch click first meets the
            // unpaid-parts gate.
            using var run = Hangar(true, "standinProbeCore", "standinEngine");
            double funds = Funding.Instance.Funds;
            EditorLogic.fetch.goForLaunch();
            GUI.Click("Airlaunch");
            run.Host.RunFrames(2);
            // Back at the gate returns to the editor with nothing paid.
            run.Host.Choose("Back");
            // A simulated flight started from here charges nothing, and it must not pick up the
            // airlaunch left over from the gate.
            ApplicationLauncher.Instance.buttons[0].SetTrue();
            GUI.Click("Simulate");
            run.Host.RunFrames(700);
            Assert.Equal(funds, Funding.Instance.Funds);
            Assert.DoesNotContain("airlaunch pending", run.Output);
            GUI.Click("Revert to Editor");
            run.Host.RunFrames(5);

            // The runway launch meets the gate again; Unlock pays 2000 and the craft leaves from
            // the ground with still no airlaunch pending.
            EditorLogic.fetch.goForLaunch();
            GUI.Click("Runway");
            run.Host.RunFrames(2);
            run.Host.Choose("Unlock");
            run.Host.RunFrames(700);
            Assert.Equal(funds - 2000, Funding.Instance.Funds);
            Assert.DoesNotContain("airlaunch pending", run.Output);
        }

        [Fact]
        public void ACraftTallerThanTheLevelAllowsStaysOnTheGround()
        {
            // Three tanks stacked between the core and the engine make the craft bigger than the
            // first level's size limit.
            using var run = Hangar(false, "standinProbeCore", "standinFuelTank", "standinFuelTank", "standinFuelTank", "standinEngine");
            EditorLogic.fetch.goForLaunch();
            run.Host.RunFrames(1);
            GUI.Click("Airlaunch");
            run.Host.RunFrames(2);
            // The refusal keeps the game in the editor rather than moving it to flight.
            Assert.Contains("Too large: limit 5 x 10 x 5 m", run.Output);
            Assert.Equal(GameScenes.EDITOR, HighLogic.LoadedScene);
        }

        /// <summary>The first airlaunch level researched (with dev parts on, for dev parts), these parts in the hangar.</summary>
        private static GameRun Hangar(bool devParts, params string[] parts)
        {
            // Research is done at the space center before the SPH is entered.
            var run = new GameRun().Scene(GameScenes.SPACECENTER);
            ResearchAndDevelopment.Instance.Research("flightControl");
            run.Scene(GameScenes.EDITOR, EditorFacility.SPH);
            if (devParts)
                ApplicationLauncher.Instance.buttons[1].SetTrue(); // the start node's unpaid engine
            foreach (string part in parts)
                run.Host.AddPart(part);
            run.Host.RunFrames(2);
            return run;
        }
    }
}
