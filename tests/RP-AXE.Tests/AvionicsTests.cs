using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RPAxe.Tests
{
    /// <summary>ModuleAxeAvionics and AxeAvionicsController on the stand-in probe core, from the editor to flight.</summary>
    public class AvionicsTests
    {
        [Fact]
        public void ProbeCoreStartsInTheEditorFliesLockedWithoutGuidanceAndSavesItsDraw()
        {
            using var run = new GameRun().Build("standinProbeCore");
            PartModule core = EditorLogic.fetch.ship.parts[0].Modules["ModuleAxeAvionics"];
            // Before any guidance is researched, the toggle already offers the unguided mode, so
            // its label names that switch.
            Assert.Equal("Switch to Unguided", core.Events["ToggleGuidance"].guiName);
            run.Host.Menu("standinProbeCore");
            Assert.Contains("Control Noise: <color=#ff5555>no usable steering", run.Output); // as in flight, before its guidance is researched

            EditorLogic.fetch.goForLaunch();
            run.Host.RunFrames(3);
            Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
            Assert.Contains("Avionics: no guidance — attitude locked", run.Output);

            run.Host.Save(); // in flight: the flight as it stands
            // The regex needs a VESSEL node holding a numbered standinProbeCore part and, further
            // on, a nonzero currentWatts. This shows the saved flight carries the core's live
            // draw.
            Assert.Matches(@"VESSEL\s*\{[^}]*part = standinProbeCore_\d+[\s\S]*currentWatts = [1-9]", File.ReadAllText(run.SavePath));
        }

        [Fact]
        public void ACompleteTierOfThePartConfigReplacesTheLadderAndAnIncompleteOneIsDropped()
        {
            using var run = new GameRun();
            // Every static non-public field whose name starts with _lad is captured with its
            // value, so the finally block can put the built-in ladder back after the part config
            // replaces it.
            var ladder = typeof(ModuleAxeAvionics).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Where(f => f.Name.StartsWith("_lad")).ToDictionary(f => f, f => f.GetValue(null));
            try
            {
                // The first TIER has all six values, while the second has only tech and
                // massFactor, so only the first can survive.
                ConfigNode part = ConfigNode.Parse("PART\n{\nname = tierCore\nmass = 0.1\nMODULE\n{\nname = ModuleAxeAvionics\n"
                    + "TIER\n{\ntech = start\nmassFactor = 50\npowerFactor = 30\nscMassFactor = 10\nscPowerFactor = 5\nscDensity = 2\n}\n"
                    + "TIER\n{\ntech = gnc_postWarAvionics\nmassFactor = 40\n}\n}\n}").GetNode("PART");
                // Creating the part from this config is what makes the module parse its TIER
                // nodes.
                Part.Create(new AvailablePart { name = "tierCore", partConfig = part }, true);
                Assert.Contains("1 of 2 TIER node(s) were incomplete and dropped; the ladder is running on the remaining 1.", run.Output);
                // The private ShieldedLadderReport is called by reflection because it has no
                // public route.
                string report = (string)typeof(ModuleAxeAvionics).GetMethod("ShieldedLadderReport", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
                Assert.StartsWith("shieldedTiers=0", report); // the built-in ladder's ten shielded rungs are gone
            }
            finally
            {
                foreach (var field in ladder)
                    field.Key.SetValue(null, field.Value); // the built-in ladder, for the tests after this one
            }
        }

        [Fact]
        public void TheBoxVolumeAndTheDraggedSplitSetTheCoresRatingAndMass()
        {
            using var run = new GameRun().Build("standinProbeCore");
            run.Host.Menu("standinProbeCore");
            // The menu must be open for the mass line and, below, the split line to appear in the
            // output.
            Assert.Contains("Total Mass: 0.575", run.Output); // the box's hardware and battery on the part's own 0.05 t
            var core = (ModuleAxeAvionics)EditorLogic.fetch.ship.parts[0].Modules["ModuleAxeAvionics"];
            float deepSpace = core.thermalWattsDeepSpace;
            // 0.3 m³ is 300 L, and the split shows 75 L battery and 225 L hardware, which is a
            // quarter and three quarters of the box.
            run.Host.Tweak("standinProbeCore", "Volume", "0.3");
            Assert.Contains("Split: 75 L batt / 225 L hw / 0 L empty", run.Output);
            Assert.True(core.thermalWattsDeepSpace < deepSpace); // a smaller box radiates less
            float rating = core.capacityTons, mass = EditorLogic.fetch.ship.parts[0].mass;
            // Dragging handle 1 by -0.1 moves a tenth of the 300 L, 30 L, from battery to
            // hardware: 75 - 30 = 45 and 225 + 30 = 255, with no empty space either way.
            run.Host.Drag(1, -0.1f); // battery to hardware
            Assert.Contains("Split: 45 L batt / 255 L hw / 0 L empty", run.Output);
            Assert.Contains("Total Mass: 0.2675", run.Output); // at once, with the dragged split
            Assert.True(core.capacityTons > rating);
            // Less battery means more capacity but less mass.
            Assert.True(EditorLogic.fetch.ship.parts[0].mass < mass); // the stand-in battery (2 t/m³) is denser than the hardware
        }

        [Fact]
        public void PartMenuSwitchesGuidanceShowsTheAllocationBarAndKillsOnlyAfterConfirming()
        {
            using var run = new GameRun().Scene(GameScenes.EDITOR);
            run.Host.AddPart("standinProbeCore");
            run.Host.AddPart("standinFuelTank");
            run.Host.Menu("standinProbeCore");
            // The deep-space switch is offered only once a shielded rung is researched, so here it
            // must be absent.
            Assert.DoesNotContain("[Switch to Deep-Space Bus]", run.Output); // no shielded rung researched
            // The allocation bar lives only while the core's menu is open, and opening the tank's
            // menu removes it.
            Assert.NotNull(Object.FindObjectOfType<AxeAllocationBarItem>());
            run.Host.Event("standinProbeCore", "Switch to Unguided");
            Assert.Contains("Unguided — no steering", run.Output);
            run.Host.Menu("standinFuelTank");
            Assert.Null(Object.FindObjectOfType<AxeAllocationBarItem>());

            EditorLogic.fetch.goForLaunch();
            run.Host.RunFrames(2);
            var core = (ModuleAxeAvionics)FlightGlobals.ActiveVessel.rootPart.Modules["ModuleAxeAvionics"];
            run.Host.Event("standinProbeCore", "Disable Avionics permanently");
            // The event alone only asks for confirmation, so the core stays alive until the
            // dialog's choice is made.
            Assert.False(core.dead);
            run.Host.Choose("Disable permanently");
            Assert.True(core.dead);
        }

        [Fact]
        public void ACrewedPodSteersWithoutGuidanceAndRefusesThePermanentKillAlsoResumedRoundItsBody()
        {
            using var run = Flight(new GameRun(), "standinCrewPod");
            // The crewed pod keeps its controls unlocked even though no guidance is researched.
            Assert.Equal(AxeControlLockerUtils.LockLevel.Unlocked, AxeAvionicsController.Instance.Level); // no guidance researched
            run.Host.Event("standinCrewPod", "Disable Avionics permanently");
            Assert.Contains("Cannot permanently disable avionics while crewed", run.Output);
            Assert.False(((ModuleAxeAvionics)FlightGlobals.ActiveVessel.rootPart.Modules["ModuleAxeAvionics"]).dead);

            run.Host.SetVessel("body", "Moon");
            // Leaving to the space center and returning reloads the flight from the save, so the
            // crew check must hold after a resume too, here round the Moon.
            run.Scene(GameScenes.SPACECENTER).Scene(GameScenes.FLIGHT); // the flight resumed from the save: its crew still aboard
            Assert.Equal("Moon", FlightGlobals.ActiveVessel.mainBody.bodyName);
            Assert.Equal(AxeControlLockerUtils.LockLevel.Unlocked, AxeAvionicsController.Instance.Level);
        }

        [Fact]
        public void DockingPastTheRatingDisengagesGuidance()
        {
            using var run = new GameRun().Scene(GameScenes.SPACECENTER);
            ResearchAndDevelopment.Instance.Research("gnc_postWarAvionics");
            // Two stagings later the docking adds the tanks' mass back onto the core, pushing it
            // past its 2.8 t rating.
            Flight(run, "standinProbeCore", "standinDecoupler", "standinFuelTank", "standinFuelTank");
            run.Host.Stage();
            run.Host.Stage();
            run.Host.RunFrames(60);
            run.Host.Dock();
            run.Host.RunFrames(120);
            Assert.Contains("exceeds 2.8 t rating. Guidance disengaged — attitude locked.", run.Output);
            // Only guidance is dropped, and every part of the docked vessel still exists.
            Assert.All(FlightGlobals.ActiveVessel.parts, p => Assert.True(p)); // the docked parts live on
        }

        [Fact]
        public void AVesselSwitchedAwayFromIsNoLongerSteeredByTheActiveVesselsLock()
        {
            using var run = Flight(new GameRun(), "standinProbeCore", "standinDecoupler", "standinFuelTank");
            run.Host.Stage();
            run.Host.Stage();
            // The first switch moves to the staged-off debris, which is kept, and the second
            // returns to the probe.
            run.Host.Switch();
            Vessel debris = FlightGlobals.ActiveVessel;
            run.Host.Switch();
            run.Host.RunFrames(60);
            Assert.Equal(AxeControlLockerUtils.LockLevel.Locked, AxeAvionicsController.Instance.Level); // the probe: no guidance researched
            // Pitch written on the debris must stay as written, because the lock acts on the
            // active vessel alone.
            debris.ctrlState.pitch = 0.5f;
            run.Host.RunFrames(1);
            Assert.Equal(0.5f, debris.ctrlState.pitch);
            Assert.Equal(0f, Steer(run));
        }

        [Fact]
        public void TheCoresScienceStorageFliesOnlyFromTheScienceRung()
        {
            using var run = Flight(new GameRun(), "standinProbeCore");
            Assert.False(FlightGlobals.ActiveVessel.rootPart.Modules.Contains("ModuleScienceContainer"));
            ResearchAndDevelopment.Instance.Research("gnc_basicAvionics");
            // Flight launches again on the same run, so the second vessel is built after
            // gnc_basicAvionics is researched.
            Flight(run, "standinProbeCore");
            Assert.True(FlightGlobals.ActiveVessel.rootPart.Modules.Contains("ModuleScienceContainer"));
        }

        [Fact]
        public void ADeepSpaceBusShutsDownToItsSleepDrawOnRails()
        {
            using var run = DeepSpaceBus();
            run.Host.Menu("standinProbeCore");
            // Going on rails by warp makes the last reported power fall below a tenth of the awake
            // value reported just before.
            run.Host.Warp(60);
            var watts = System.Text.RegularExpressions.Regex.Matches(run.Output, @"Avionics Power: ([\d.]+)")
                .Select(m => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
            Assert.True(watts[^1] < watts[^2] / 10); // on rails against awake
        }

        [Fact]
        public void TheCoresDrawIsInKerbalismsPlannerAndDrainsItsChargeInFlightAndInTheBackground()
        {
            using var run = Flight(new GameRun(), "standinProbeCore");
            Assert.Contains("[KERBALISM] planner: consumption 99 W", run.Output);
            PartResource charge = FlightGlobals.ActiveVessel.rootPart.Resources["ElectricCharge"];
            double before = charge.amount;
            run.Host.RunFrames(50);
            // 50 frames are taken as one second, so 99 W drain 99 J, or 0.099 units at 1 kJ per
            // unit, inside the 0.09 to 0.11 range.
            Assert.InRange(before - charge.amount, 0.09, 0.11); // a second at about 99 W, in kJ

            run.Scene(GameScenes.SPACECENTER); // the vessel is kept in the save, its saved draw charged in the background
            ConfigNode core = HighLogic.CurrentGame.flightState.GetNodes("PART")[0];
            ConfigNode saved = core.GetNodes("RESOURCE")[0], avionics = System.Array.Find(core.GetNodes("MODULE"), m => m.GetValue("name") == "ModuleAxeAvionics");
            // The saved draw is currentWatts minus thermalWatts, divided by 1000 to give kJ, which
            // is units, per second.
            double draw = (double.Parse(avionics.GetValue("currentWatts"), CultureInfo.InvariantCulture) - double.Parse(avionics.GetValue("thermalWatts"), CultureInfo.InvariantCulture)) / 1000;
            before = double.Parse(saved.GetValue("amount"), CultureInfo.InvariantCulture);
            Assert.True(draw > 0.05, "saved draw " + draw);
            run.Host.RunFrames(50);
            // Another 50 frames in the background should take about one second's saved draw from
            // the saved amount, within ten percent.
            Assert.InRange(before - double.Parse(saved.GetValue("amount"), CultureInfo.InvariantCulture), draw * 0.9, draw * 1.1);
        }

        [Fact]
        public void WithoutKerbalismTheCoresDrawIsItsCommandModulesChargeRate()
        {
            // _kerbalismPresent is forced false for this test, and the finally block sets it back
            // to null so later tests are not left with the forced value.
            var present = typeof(ModuleAxeAvionics).GetField("_kerbalismPresent", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            present.SetValue(null, false);
            try
            {
                using var run = Flight(new GameRun(), "standinProbeCore");
                var core = (ModuleAxeAvionics)FlightGlobals.ActiveVessel.rootPart.Modules["ModuleAxeAvionics"];
                var command = (ModuleCommand)FlightGlobals.ActiveVessel.rootPart.Modules["ModuleCommand"];
                // Without Kerbalism, the command module's first input rate carries the draw: watts
                // divided by 1000 give units per second, compared to six decimal places.
                Assert.Equal(core.currentWatts / 1000, command.resHandler.inputResources[0].rate, 6);
            }
            finally
            {
                present.SetValue(null, null);
            }
        }

        [Fact]
        public void TheShutdownAndActivateActionsPutTheBusToSleepAndWakeIt()
        {
            using var run = DeepSpaceBus();
            var core = (ModuleAxeAvionics)FlightGlobals.ActiveVessel.rootPart.Modules["ModuleAxeAvionics"];
            run.Host.Action("Shutdown Avionics");
            Assert.True(core.hibernating);
            // The throw shows that the shutdown action is no longer listed once the bus sleeps.
            Assert.Throws<System.ArgumentException>(() => run.Host.Action("Shutdown Avionics")); // in flight only the waking action is offered now
            run.Host.RunFrames(60);
            // A sleeping bus locks attitude, even with guidance researched.
            Assert.Equal(AxeControlLockerUtils.LockLevel.Locked, AxeAvionicsController.Instance.Level);
            run.Host.Action("Activate Avionics");
            Assert.False(core.hibernating);
        }

        /// <summary>A probe core built as a deep-space bus, with its guidance and shielding researched, a second into its flight.</summary>
        private static GameRun DeepSpaceBus()
        {
            var run = new GameRun().Scene(GameScenes.SPACECENTER);
            ResearchAndDevelopment.Instance.Research("gnc_postWarAvionics");
            ResearchAndDevelopment.Instance.Research("shd_basicAvionics");
            run.Build("standinProbeCore");
            run.Host.Event("standinProbeCore", "Switch to Deep-Space Bus");
            EditorLogic.fetch.goForLaunch();
            // 60 frames let the flight settle before the test acts on the bus.
            run.Host.RunFrames(60);
            return run;
        }

        [Fact]
        public void ABusCooledToItsMinimumNeedsTheHeaterInTheHomeBodysShadowButNotInSunlight()
        {
            using var run = Flight(new GameRun(), "standinProbeCore");
            var core = (ModuleAxeAvionics)FlightGlobals.ActiveVessel.rootPart.Modules["ModuleAxeAvionics"];
            ((ModuleAxeThermal)FlightGlobals.ActiveVessel.rootPart.Modules["ModuleAxeThermal"]).busTempK = 273.0001; // as a cold bus is saved
            // The vessel is placed in a 300 km orbit so the longitude alone decides between the
            // home body's shadow and sunlight.
            run.Host.SetVessel("situation", "ORBITING");
            run.Host.SetVessel("altitude", "300000");
            run.Host.SetVessel("lon", "0"); // the night side
            run.Host.RunFrames(60);
            float shadow = core.thermalWatts;
            run.Host.SetVessel("lon", "180"); // under the sun
            run.Host.RunFrames(60);
            // In shadow the heater must draw more than 1 W, while in sunlight its draw must be
            // exactly zero.
            Assert.True(shadow > 1f, "heater " + shadow);
            Assert.Equal(0f, core.thermalWatts);
        }

        [Fact]
        public void AStagedCoreSetToDebrisMakesItsNewVesselDebris()
        {
            using var run = new GameRun().Build("standinFixedProbe", "standinDecoupler", "standinProbeCore");
            // Only the upper core is marked as debris, so the vessel split off by the second
            // staging takes that type while the active vessel does not.
            run.Host.Tweak("standinProbeCore", "Set to Debris", "True");
            EditorLogic.fetch.goForLaunch();
            run.Host.RunFrames(3);
            run.Host.Stage();
            run.Host.Stage();
            run.Host.RunFrames(200);
            // The split-off vessel is found by the craft's default name with Debris appended.
            Assert.Equal(VesselType.Debris, FlightGlobals.Vessels.Find(v => v.vesselName == "Untitled Space Craft Debris").vesselType);
            Assert.NotEqual(VesselType.Debris, FlightGlobals.ActiveVessel.vesselType);
        }

        [Fact]
        public void AnOverloadedVesselsHeldStickIsDegradedWhileOneWithinItsRatingPassesThrough()
        {
            using var run = Flight(new GameRun(), "standinFixedProbe");
            // A single fixed probe is within its rating, so the held half pitch comes back
            // unchanged.
            Assert.Equal(0.5f, Steer(run));
            // The added tank brings the vessel to 1.3 t against a 0.5 t rating, and the same held
            // stick is then altered.
            Flight(run, "standinFixedProbe", "standinFuelTank");
            Assert.Contains("Avionics over capacity — 1.3 t vs 0.5 t rated. Guidance degraded.", run.Output);
            Assert.NotEqual(0.5f, Steer(run));
        }

        /// <summary>
        /// Launches the given parts on this run and runs 59 more frames, so the avionics have
        /// settled before the caller checks anything. Calling it on a run already in flight
        /// launches a new vessel.
        /// </summary>
        private static GameRun Flight(GameRun run, params string[] parts)
        {
            run.Launch(parts).Host.RunFrames(59);
            return run;
        }

        /// <summary>The pilot holds half pitch for a frame: what the vessel is left steering with.</summary>
        private static float Steer(GameRun run)
        {
            // The same control state is read after the frame, so it returns whatever the avionics
            // left: 0.5 when the input passed through, 0 when attitude is locked, and anything
            // else when it was degraded.
            FlightCtrlState state = FlightGlobals.ActiveVessel.ctrlState;
            state.pitch = 0.5f;
            run.Host.RunFrames(1);
            return state.pitch;
        }
    }
}
