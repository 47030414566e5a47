/*
 * Runs an automated in-flight check of the avionics noise path. Launch writes a one-part craft for
 * the best uncrewed probe and starts a launch, and Run is the coroutine that takes over once the
 * vessel is live. Run places the probe in orbit and hooks Vessel.FeedInputFeed: a prefix writes
 * the stick from Hooks.Command, and a postfix records what the control state holds once the other
 * patches have run. It measures per-axis authority to tune the PD hold, then steps through each
 * overload in two modes, running a transfer window and a hold window for each and appending every
 * sample to the shared Csv builder. The Hooks fields, the hold gains and the AxeAvionicsController
 * overrides are static and shared, and Run puts them back to null, 0 or -1 before it writes the
 * results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RPAxe.AutoTest
{
    /// <summary>
    /// In-flight avionics test. Launches a minimal uncrewed probe, puts it into a 300 km
    /// orbit around the home body and drives the live control path directly through a
    /// Harmony hook on Vessel.FeedInputFeed.
    ///
    /// It first measures the probe's angular acceleration per unit stick on each axis; the
    /// inverse of that authority drives a PD attitude hold. It then sweeps the overloads,
    /// once with the shipped controller and once with the reference controller patched in,
    /// and records for each how the instrument alters a known command (transfer) and how
    /// well the hold keeps the target (hold). Samples go to axe_autotest/avionics-flight.csv
    /// and the summary lists one row per overload.
    /// </summary>
    internal static class AxeAvionicsFlightTest
    {
        /// <summary>
        /// Prefixed to every log line from this class except the final quit message in Finish.
        /// </summary>
        internal const string Tag = "[AXE][AutoTest][AVI-FLIGHT] ";
        internal const string CmdFlag = "-axe-autotest-avionics";

        /// <summary>
        /// Set at the very start of Run, before any waiting, so it is true even when the run fails
        /// early.
        /// </summary>
        internal static bool Ran;
        /// <summary>
        /// Two separate Harmony ids let the test hooks and the reference-controller patch each be
        /// removed on their own, without touching the add-on's own patches.
        /// </summary>
        private const string TestHarmonyId = "AxeAutoTest.avionics.hooks";
        private const string DoubleHarmonyId = "AxeAutoTest.avionics.double";

        /// <summary>
        /// Durations in seconds that Ticks turns into fixed-update counts: settle with no noise, a
        /// sampled transfer window, a discarded recovery, and a sampled hold whose first quarter is
        /// dropped from the stats.
        /// </summary>
        private const float SettleSec = 5f;
        private const float TransferSec = 3f;
        private const float RecoverSec = 6f;
        private const float HoldSec = 12f;

        // Pointing error, in degrees, at which the hold asks for the mean measured authority.
        private const float FullStickErrDeg = 10f;
        /// <summary>
        /// Each value is passed to NoiseFor as 1 + over, so 0.10 gives NoiseFor(1.10); only the 0
        /// level in the shipped mode gets the pass-through and hold-validity checks.
        /// </summary>
        internal static readonly float[] Overloads = { 0f, 0.02f, 0.05f, 0.10f, 0.20f };
        /// <summary>
        /// The header's column order must match the format string in Dump.
        /// </summary>
        private static readonly StringBuilder Csv = new StringBuilder("mode,sigma,phase,t,in_p,in_y,in_r,out_p,out_y,out_r,err_deg\n");

        internal static bool FlightPhaseRequested { get; private set; }
        internal static void RequestFlightPhase() { FlightPhaseRequested = true; }

        // ------------------------------------------------------------- launch

        internal static bool Launch()
        {
            AvailablePart probe = PickProbe();
            // When no part qualifies, nothing is written or launched and the caller gets false.
            if (probe == null)
            {
                Debug.LogError(Tag + "FAIL: no uncrewed command part with a reaction wheel, AXE avionics and EC is loaded");
                return false;
            }
            // The same folder under the game root later receives the CSV.
            string dir = Path.Combine(KSPUtil.ApplicationRootPath, "axe_autotest");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "AxeAvionicsTest.craft");
            File.WriteAllText(path, CraftText(probe));
            Debug.Log(Tag + "probe " + probe.name + " (\"" + probe.title + "\", " + probe.partPrefab.mass.ToString("0.###")
                + " t), craft " + path);
            // The manifest is read from the file just written, so it describes exactly the craft
            // being launched.
            VesselCrewManifest crew = VesselCrewManifest.FromConfigNode(ConfigNode.Load(path));
            FlightDriver.StartWithNewLaunch(path, "Squad/Flags/default", "LaunchPad", crew);
            return true;
        }

        /// <summary>
        /// The uncrewed command part with the most reaction-wheel torque per tonne.
        /// Must carry AXE avionics and EC.
        /// </summary>
        private static AvailablePart PickProbe()
        {
            // Because bestPerTonne starts at 0 and the comparison is strict, only a positive ratio
            // can win, and a tie keeps the first part found.
            AvailablePart best = null;
            float bestPerTonne = 0f;
            foreach (AvailablePart ap in PartLoader.LoadedPartsList)
            {
                Part p = ap?.partPrefab;
                // Skipping massless prefabs also keeps the division below finite.
                if (p == null || ap.TechHidden || p.mass <= 0f) continue;
                bool uncrewed = false, axe = false;
                float wheel = 0f;
                foreach (PartModule m in p.Modules)
                {
                    // A part counts as uncrewed when any of its command modules needs zero crew.
                    if (m is ModuleCommand c) { if (c.minimumCrew == 0) uncrewed = true; }
                    else if (m is ModuleReactionWheel rw) wheel = Mathf.Min(rw.PitchTorque, Mathf.Min(rw.YawTorque, rw.RollTorque));
                    else if (m.moduleName == "ModuleAxeAvionics" || m.moduleName == "ModuleAxeFixedAvionics") axe = true;
                }
                if (!uncrewed || !axe || wheel <= 0f || !p.Resources.Contains("ElectricCharge")) continue;
                // Example: a wheel scoring 0.5 on a 0.05 t part rates 10, beating a 1.0 wheel on a
                // 0.2 t part, which rates 5.
                float perTonne = wheel / p.mass;
                if (perTonne > bestPerTonne) { best = ap; bestPerTonne = perTonne; }
            }
            if (best != null) Debug.Log(Tag + "picked for wheel torque per tonne: " + bestPerTonne.ToString("0.###") + " kN·m/t");
            return best;
        }

        /// <summary>
        /// A minimal VAB craft: the picked part and nothing else.
        /// </summary>
        private static string CraftText(AvailablePart ap)
        {
            // A single PART block with no attach links, so the generated craft is the chosen part
            // alone.
            StringBuilder s = new StringBuilder();
            s.AppendLine("ship = AXE avionics flight test");
            s.AppendLine("version = 1.12.5");
            s.AppendLine("description = Generated by AxeAvionicsFlightTest");
            s.AppendLine("type = VAB");
            s.AppendLine("size = 1,1,1");
            s.AppendLine("persistentId = 1");
            s.AppendLine("rot = 0,0,0,1");
            s.AppendLine("missionFlag = Squad/Flags/default");
            s.AppendLine("vesselType = Probe");
            s.AppendLine("PART");
            s.AppendLine("{");
            s.AppendLine("\tpart = " + ap.name + "_4294000000");
            s.AppendLine("\tpartName = Part");
            s.AppendLine("\tpersistentId = 2");
            s.AppendLine("\tpos = 0,10,0");
            s.AppendLine("\tattPos = 0,0,0");
            s.AppendLine("\tattPos0 = 0,10,0");
            s.AppendLine("\trot = 0,0,0,1");
            s.AppendLine("\tattRot = 0,0,0,1");
            s.AppendLine("\tattRot0 = 0,0,0,1");
            s.AppendLine("\tmir = 1,1,1");
            s.AppendLine("\tsymMethod = Radial");
            s.AppendLine("\tautostrutMode = Off");
            s.AppendLine("\trigidAttachment = False");
            s.AppendLine("\tistg = 0");
            s.AppendLine("\tresPri = 0");
            s.AppendLine("\tdstg = 0");
            s.AppendLine("\tsidx = -1");
            s.AppendLine("\tsqor = -1");
            s.AppendLine("\tsepI = 0");
            s.AppendLine("\tattm = 0");
            s.AppendLine("\tsameVesselCollision = False");
            s.AppendLine("\tmodCost = 0");
            s.AppendLine("\tmodMass = 0");
            s.AppendLine("\tmodSize = 0,0,0");
            s.AppendLine("}");
            return s.ToString();
        }

        // ------------------------------------------------------------- instrument

        /// <summary>
        /// in  = the command the instrument was handed.
        /// out = what FlightCtrlState is left holding after the other patches have run.
        /// </summary>
        private struct Sample
        {
            /// <summary>
            /// T is Time.fixedTime; In is the stick the prefix wrote; Out is read back after the
            /// other patches; ErrDeg is taken at the same moment.
            /// </summary>
            public float T;
            public Vector3 In, Out;
            public float ErrDeg;
        }

        /// <summary>
        /// The prefix at priority 800 on Vessel.FeedInputFeed writes the test's stick and
        /// throttle; the postfix at 0 reads the control state back into the sink.
        /// </summary>
        private static class Hooks
        {
            /// <summary>
            /// While Command is null, both hooks return at once and the vessel gets its normal
            /// input; setting it to null is how Run switches the test off.
            /// </summary>
            internal static Func<Vessel, Vector3> Command;
            internal static float Throttle;
            internal static List<Sample> Sink;
            /// <summary>
            /// Carries the prefix's command over to the postfix of the same call, so each Sample
            /// pairs In and Out from one frame.
            /// </summary>
            private static Vector3 _in;

            // Run patches these by hand; false keeps AxeHarmony's start-up pass from taking the
            // Prefix and Postfix names for a patch class without a target.
            private static bool Prepare() => false;

            private static void Prefix(Vessel __instance)
            {
                // Other loaded vessels pass through untouched.
                if (Command == null || __instance != FlightGlobals.ActiveVessel) return;
                _in = Command(__instance);
                FlightCtrlState fcs = __instance.ctrlState;
                // Overwrites whatever the player or SAS put on the axes this frame; x, y and z map
                // to pitch, yaw and roll, the same order as the authority columns.
                fcs.pitch = _in.x; fcs.yaw = _in.y; fcs.roll = _in.z;
                // The throttle is rewritten on every tick, so it stays at the test's value even
                // outside the hold window.
                fcs.mainThrottle = Throttle;
            }

            private static void Postfix(Vessel __instance)
            {
                if (Command == null || __instance != FlightGlobals.ActiveVessel) return;
                FlightCtrlState fcs = __instance.ctrlState;
                // Harmony runs higher priorities first, so the prefix at 800 writes before
                // lower-priority prefixes and the postfix at 0 reads after higher-priority
                // postfixes; a null Sink just drops the sample.
                Sink?.Add(new Sample
                {
                    T = Time.fixedTime,
                    In = _in,
                    Out = new Vector3(fcs.pitch, fcs.yaw, fcs.roll),
                    ErrDeg = PointingErrorDeg(__instance)
                });
            }
        }

        // ------------------------------------------------------------- vessel truth

        /// <summary>
        /// Angle between the vessel's up axis and the held target.
        /// </summary>
        private static float PointingErrorDeg(Vessel v)
        {
            // Vector3.Angle returns 0–180 degrees; _target is a fixed world direction captured
            // once in Run.
            return Vector3.Angle(v.ReferenceTransform.up, _target);
        }

        /// <summary>Angular rate in the vessel's own frame.</summary>
        private static Vector3 OmegaLocal(Vessel v)
        {
            // Rigidbody angular velocity is in world space; rotating it into the reference
            // transform's frame puts it in the same frame as HoldCommand's solve, so the authority
            // matrix learns whichever local components each stick axis moves.
            return Quaternion.Inverse(v.ReferenceTransform.rotation) * v.rootPart.Rigidbody.angularVelocity;
        }

        /// <summary>
        /// _authInv maps a desired local angular acceleration to a stick vector; it and both gains
        /// are set in Run's authority step before HoldCommand is ever installed.
        /// </summary>
        private static Matrix4x4 _authInv;
        private static float _kp;
        private static float _kd;
        private static Vector3 _target;

        /// <summary>
        /// PD hold toward the target, in stick terms, through the inverse of the measured
        /// authority.
        /// </summary>
        private static Vector3 HoldCommand(Vessel v)
        {
            Transform t = v.ReferenceTransform;
            Vector3 eAuth = t.up;
            // The cross product gives the axis that turns up toward the target, but its length is
            // the sine of the angle; normalizing and scaling by the angle in radians makes the
            // error grow linearly.
            Vector3 e = Vector3.Cross(eAuth, _target);
            float theta = Vector3.Angle(eAuth, _target) * Mathf.Deg2Rad;
            // When up already lies on the target, the cross product vanishes, and the intent is
            // zero instead of a normalized zero vector.
            Vector3 intent = e.sqrMagnitude > 1e-12f ? e.normalized * theta : Vector3.zero;
            Vector3 wWorld = v.rootPart.Rigidbody.angularVelocity;
            Quaternion inv = Quaternion.Inverse(t.rotation);
            // A desired angular acceleration in world space, kp·error − kd·rate; example with kp
            // 11.46, a 10° (0.1745 rad) error and no rate asks for 2.0 rad/s², the mean authority.
            Vector3 solve = _kp * intent - _kd * wWorld;
            // Rotate into the vessel frame, where authority was measured, then invert the
            // authority to get the stick that produces that acceleration.
            Vector3 cmd = _authInv.MultiplyVector(inv * solve);
            // Each axis is clamped on its own, so a saturated command can point in a slightly
            // different direction than the one solved for.
            return new Vector3(Mathf.Clamp(cmd.x, -1f, 1f), Mathf.Clamp(cmd.y, -1f, 1f), Mathf.Clamp(cmd.z, -1f, 1f));
        }

        private static IEnumerator Ticks(float seconds)
        {
            // Rounds to whole fixed steps, with at least one step and a 0.005 s floor on the step;
            // example at 0.02 s per step: 0.4 s is 20 ticks and 12 s is 600.
            int n = Mathf.Max(1, Mathf.RoundToInt(seconds / Mathf.Max(0.005f, Time.fixedDeltaTime)));
            for (int i = 0; i < n; i++) yield return new WaitForFixedUpdate();
        }

        // ------------------------------------------------------------- run

        internal static IEnumerator Run()
        {
            Ran = true;
            bool ok = true;
            List<string> report = new List<string>();

            // ---- 1. vessel is ready on the pad
            float deadline = Time.realtimeSinceStartup + 180f;
            // Waits on real time, which is unaffected by time scale; the controller instance is
            // needed because the next steps read and override its fields.
            while (!FlightGlobals.ready || FlightGlobals.ActiveVessel == null || FlightGlobals.ActiveVessel.packed
                    || AxeAvionicsController.Instance == null)
            {
                // Nothing is patched yet at this point, so there is nothing to undo before
                // leaving.
                if (Time.realtimeSinceStartup > deadline) { Finish(false, "vessel never became ready", report); yield break; }
                yield return null;
            }
            Vessel v = FlightGlobals.ActiveVessel;
            Debug.Log(Tag + "vessel '" + v.vesselName + "' ready on " + v.mainBody.bodyName + ", " + v.Parts.Count + " part(s)");

            // ---- 2. orbit insertion at 300 km
            int homeIdx = FlightGlobals.GetHomeBodyIndex();
            CelestialBody body = FlightGlobals.Bodies[homeIdx];
            // Semi-major axis is the body radius plus 300 km; every other orbital element is
            // passed as zero.
            double a = body.Radius + 300000;
            FlightGlobals.fetch.SetShipOrbit(homeIdx, 0, a, 0, 0, 0, 0, 0);
            deadline = Time.realtimeSinceStartup + 60f;
            // Gives the orbit change a second of fixed steps before the packed state and situation
            // are polled.
            yield return Ticks(1f);
            while (v.packed || v.situation != Vessel.Situations.ORBITING)
            {
                if (Time.realtimeSinceStartup > deadline) { Finish(false, "orbit insertion did not settle (" + v.situation + ")", report); yield break; }
                yield return null;
            }
            foreach (Part pt in v.Parts)
            {
                PartResource ec = pt.Resources["ElectricCharge"];
                // Full, oversized charge so the wheels never lose power in the middle of a run.
                if (ec != null) { ec.maxAmount = 1e7; ec.amount = 1e7; }   // effectively unlimited power
            }
            // With SAS and the autopilot off, only the test's stick moves the probe; otherwise
            // they would add torque to the authority pulses and the hold.
            v.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
            v.Autopilot.Disable();
            yield return Ticks(3f);
            Debug.Log(Tag + "orbit " + (v.altitude / 1000).ToString("0")
                + " km, situation " + v.situation + ", avionics level " + AxeAvionicsController.Instance.Level);

            // Check records a failure but does not stop the run; later steps still execute.
            Check(AxeAvionicsController.Instance.Level == AxeControlLockerUtils.LockLevel.Unlocked,
               "probe is guided (avionics level Unlocked) -- otherwise a control lock would hide the corruption",
               ref ok, report);

            // ---- 3. instrument exists and patches correctly
            Check(OwnedBy("Vessel.FeedInputFeed", AccessTools.Method(typeof(Vessel), "FeedInputFeed"), report), "exactly one AXE prefix + postfix on Vessel.FeedInputFeed", ref ok, report);
            Check(OwnedBy("ModuleRCS.Update", AccessTools.Method(typeof(ModuleRCS), "Update"), report), "exactly one AXE prefix + postfix on ModuleRCS.Update", ref ok, report);

            // Patched after the ownership checks; its id does not start with "RPAxe" anyway, so
            // OwnedBy would not count it.
            var test = new Harmony(TestHarmonyId);
            var input = AccessTools.Method(typeof(Vessel), "FeedInputFeed");

            test.Patch(input,
                       prefix: new HarmonyMethod(AccessTools.Method(typeof(Hooks), "Prefix")) { priority = 800 },
                       postfix: new HarmonyMethod(AccessTools.Method(typeof(Hooks), "Postfix")) { priority = 0 });
            List<Sample> samples = new List<Sample>();
            // The postfix appends to this same list; Run clears it before each window and copies
            // it out afterwards.
            Hooks.Sink = samples;

            // The hold keeps this world direction for the rest of the run.
            _target = v.ReferenceTransform.up;

            // No noise while the authority is measured.
            AxeAvionicsController.TestNoiseOverride = 0f;

            // ---- 4. authority: a pulse about each axis, then the reverse pulse to take the rate back out
            Vector3[] authority = new Vector3[3];
            float pulse = 0.4f;              // every pulse is 0.4 s
            for (int ax = 0; ax < 3; ax++)
            {
                Vector3 e = Vector3.zero;
                e[ax] = 1f;
                // Rate change over a positive pulse, then an equal reverse pulse to cancel the
                // spin, then a 0.5 s coast; example: 0.8 rad/s gained in 0.4 s gives 2 rad/s² per
                // unit stick.
                Vector3 w0 = OmegaLocal(v);
                // The lambdas capture e, which is declared inside the loop, so each axis keeps its
                // own unit vector.
                Hooks.Command = _ => e;
                yield return Ticks(pulse);
                Vector3 w1 = OmegaLocal(v);
                Hooks.Command = _ => -e;
                yield return Ticks(pulse);
                Hooks.Command = _ => Vector3.zero;
                yield return Ticks(0.5f);
                // The full vector is kept, so any cross-axis coupling becomes off-diagonal terms
                // in the matrix.
                authority[ax] = (w1 - w0) / pulse;
            }
            float mean = (authority[0].magnitude + authority[1].magnitude + authority[2].magnitude) / 3f;
            Debug.Log(Tag + "authority rad/s^2 per unit stick: pitch " + authority[0].ToString("0.###")
                      + " yaw " + authority[1].ToString("0.###")
                      + " roll " + authority[2].ToString("0.###"));

            Matrix4x4 auth = Matrix4x4.identity;
            auth.SetColumn(0, authority[0]); auth.SetColumn(1, authority[1]); auth.SetColumn(2, authority[2]);
            // Columns are the response to unit stick on each axis; the inverse turns a wanted
            // acceleration into stick and is meaningless when the columns are dependent, which is
            // checked just below.
            _authInv = auth.inverse;
            // Full stick at FullStickErrDeg of pointing error; rate damping scaled with the gain.
            _kp = mean / (FullStickErrDeg * Mathf.Deg2Rad);
            // With acceleration θ'' = kp·e − kd·ω, critical damping is 2√kp, so the factor 1.6
            // gives a damping ratio of 0.8.
            _kd = 1.6f * Mathf.Sqrt(_kp);

            // If this fails, the whole sweep is skipped, but the cleanup below still runs.
            bool three = authority.All(x => x.magnitude > 0.01f) && Mathf.Abs(auth.determinant) > 1e-9f;
            Check(three, "probe has three-axis authority (" + mean.ToString("0.###") + " rad/s^2 mean)", ref ok, report);

            // ---- 5. the sweep
            List<string> rows = new List<string>();
            if (three)
            {
                Hooks.Command = HoldCommand;
                // Eight seconds of hold let the rates left over from the pulses die out before any
                // window is sampled.
                yield return Ticks(8f);

                foreach (bool doubled in new[] { false, true })
                {
                    // A new instance is made in both passes, but it patches only in the reference
                    // pass.
                    Harmony hx = new Harmony(DoubleHarmonyId);
                    if (doubled)
                    {
                        AxeAvionicsController.TestPassesOverride = 1;
                        hx.CreateClassProcessor(typeof(AxeFlightControlLast)).Patch();
                    }
                    string mode = doubled ? "0.9.0(ref)" : "shipped(x" + 2 + ")";
                    float[] levels = Overloads;
                    foreach (float over in levels)
                    {
                        float t0 = 0f;
                        // The noise level for the windows; it is zeroed for settle and recovery
                        // and restored to this value before each sampled window.
                        float sigma = AxeControlLockerUtils.NoiseFor(1f + over);

                        // Settle onto the held target without noise before sampling.
                        AxeAvionicsController.TestNoiseOverride = 0f;
                        Hooks.Command = HoldCommand;
                        yield return Ticks(SettleSec);

                        // Transfer: a known moving command, a sine in pitch plus a constant yaw.
                        AxeControlLockerUtils.ResetAdversarial();
                        AxeAvionicsController.TestNoiseOverride = sigma;
                        t0 = Time.fixedTime;
                        // Pitch is 0.3·sin(π·t), a 2 s period, so the 3 s window covers 1.5
                        // cycles; the input length stays between 0.2 and 0.36, above RowFor's 0.05
                        // cutoff.
                        Hooks.Command = _ => new Vector3(0.3f * Mathf.Sin(Mathf.PI * (Time.fixedTime - t0)), 0.2f, 0f);
                        // Cleared after the command switch, so the settle samples are thrown away.
                        samples.Clear();
                        yield return Ticks(TransferSec);
                        // A copy, because samples is cleared and reused for the hold window.
                        List<Sample> transfer = samples.ToList();
                        Dump(mode, sigma, "transfer", transfer);

                        AxeAvionicsController.TestNoiseOverride = 0f;
                        Hooks.Command = HoldCommand;
                        yield return Ticks(RecoverSec);          // recovery, window discarded

                        AxeControlLockerUtils.ResetAdversarial();
                        AxeAvionicsController.TestNoiseOverride = sigma;
                        Hooks.Throttle = 1f;
                        samples.Clear();
                        yield return Ticks(HoldSec);
                        Hooks.Throttle = 0f;

                        // The first quarter is dropped from the stats (600 samples → skip 150),
                        // but Dump below still writes all of them.
                        var hold = samples.Skip(samples.Count / 4).ToList();
                        Dump(mode, sigma, "hold", samples);
                        string row = RowFor(mode, over, sigma, transfer, hold);
                        rows.Add(row);
                        Debug.Log(Tag + row);

                        // The experiment has to have run before anything is judged.
                        if (transfer.Count == 0 || hold.Count == 0)
                        {
                            Check(false, "no samples recorded at " + mode + " sigma " + sigma.ToString("0.00")
                               + " -- the test hooks never ran", ref ok, report);
                        }
                        else if (over == 0f && !doubled)
                        {
                            float maxDiff = transfer.Max(s => (s.Out - s.In).magnitude);
                            Check(maxDiff < 1e-5f, "sigma 0 passes the command through untouched (max |out-in| "
                               + maxDiff.ToString("0.######") + ")", ref ok, report);
                            float p95 = Pct(hold.Select(s => s.ErrDeg), 0.95f);
                            Check(p95 < 1f, "clean controller holds the target (p95 error " + p95.ToString("0.00")
                               + " deg) -- HOLD numbers valid", ref ok, report);
                        }
                    }
                    // Removes the reference patch and restores the passes override before anything
                    // else runs; the shipped pass has nothing to undo.
                    if (doubled)
                    {
                        hx.UnpatchAll(DoubleHarmonyId);
                        AxeAvionicsController.TestPassesOverride = -1;
                    }
                }

                // Noise at an overload of 0.5 with a zero command: every output axis must stay
                // zero, and an empty sample list counts as a fail.
                AxeAvionicsController.TestNoiseOverride = AxeControlLockerUtils.NoiseFor(1.5f);
                Hooks.Command = _ => Vector3.zero;
                samples.Clear();
                yield return Ticks(2f);
                float mag = samples.Count == 0 ? 0f : samples.Max(s => s.Out.magnitude);
                Check(samples.Count > 0 && mag < 1e-6f, "zero command stays zero at sigma " + AxeControlLockerUtils.NoiseFor(1.5f).ToString("0.000") + " (max |out| " + mag.ToString("0.######") + ")", ref ok, report);
            }

            // Command is nulled first so the hooks go inert before they are unpatched; the early
            // timeouts return before anything was patched.
            Hooks.Command = null;
            Hooks.Throttle = 0f;
            Hooks.Sink = null;
            AxeAvionicsController.TestNoiseOverride = -1f;
            AxeAvionicsController.TestPassesOverride = -1;
            test.UnpatchAll(TestHarmonyId);

            try
            {
                // The CSV is written whether the checks passed or not, and a write error is only
                // logged.
                string dir = Path.Combine(KSPUtil.ApplicationRootPath, "axe_autotest");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "avionics-flight.csv"), Csv.ToString());
            }
            catch (Exception x) { Debug.LogWarning(Tag + "csv write failed: " + x.Message); }

            // The column labels follow the field order in RowFor's format string.
            Debug.Log(Tag + "SUMMARY  mode | over | sigma | transfer mean|out-in| p95 | off-axis mean max deg | hold err mean p95 max deg");
            foreach (string r in rows) Debug.Log(Tag + "SUMMARY  " + r);
            Finish(ok, null, report);
        }

        private static void Check(bool pass, string what, ref bool ok, List<string> report)
        {
            // AND-ing makes a single FAIL stick for the rest of the run.
            ok &= pass;
            string line = (pass ? "PASS " : "FAIL ") + what;
            report.Add(line);
            Debug.Log(Tag + line);
        }

        private static bool OwnedBy(string label, MethodBase m, List<string> report)
        {
            // A missing method leaves pi null, so both counts are 0 and the result is false.
            Patches pi = m == null ? null : Harmony.GetPatchInfo(m);
            int pre = pi?.Prefixes.Count(p => p.owner.StartsWith("RPAxe", StringComparison.OrdinalIgnoreCase)) ?? 0;
            int post = pi?.Postfixes.Count(p => p.owner.StartsWith("RPAxe", StringComparison.OrdinalIgnoreCase)) ?? 0;
            string owners = pi == null ? "none" : string.Join(", ", pi.Owners.ToArray());
            Debug.Log(Tag + label + ": AXE prefixes " + pre + ", postfixes " + post + " (all owners: " + owners + ")");
            return pre == 1 && post == 1;
        }

        /// <summary>
        /// Each returned value is 0 for an empty list; over is printed as a whole percent, so 0.05
        /// shows as "5%".
        /// </summary>
        private static string RowFor(string mode, float over, float sigma, List<Sample> transfer, List<Sample> hold)
        {
            // Transfer magnitude: how far the output sits from the command.
            var tm = transfer.Select(s => (s.Out - s.In).magnitude).ToList();
            // Off-axis angle between command and output, only where both are meaningful.
            var tt = transfer.Where(s => s.In.magnitude > 0.05f && s.Out.magnitude > 1e-6f)
                             .Select(s => Vector3.Angle(s.In, s.Out)).ToList();
            var err = hold.Select(s => s.ErrDeg).ToList();
            return string.Format("{0,-13} | {1,4:0}% | {2:0.00} | {3:0.000} {4:0.000} | {5,5:0.0} {6,5:0.0} | {7,6:0.00} {8,6:0.00} {9,6:0.00}",
                mode, over * 100,
                sigma,
                tm.Count > 0 ? tm.Average() : 0,
                Pct(tm, 0.95f),
                tt.Count > 0 ? tt.Average() : 0, tt.Count > 0 ? tt.Max() : 0,
                err.Count > 0 ? err.Average() : 0, Pct(err, 0.95f), err.Count > 0 ? err.Max() : 0);
        }

        private static float Pct(IEnumerable<float> xs, float q)
        {
            var s = xs.OrderBy(x => x).ToList();
            // Lower nearest rank: for 450 values at q 0.95, floor(0.95·449) = 426, the 427th
            // smallest; an empty list gives 0.
            return s.Count == 0 ? 0f : s[Mathf.Clamp(Mathf.FloorToInt(q * (s.Count - 1)), 0, s.Count - 1)];
        }

        private static void Dump(string mode, float sigma, string phase, List<Sample> samples)
        {
            // Appends to the static builder with invariant culture, so decimals always use '.';
            // the file is written only at the end of Run.
            foreach (Sample s in samples)
                Csv.AppendFormat(CultureInfo.InvariantCulture, "{0},{1:0.0000},{2},{3:0.000},{4:0.0000},{5:0.0000},{6:0.0000},{7:0.0000},{8:0.0000},{9:0.0000},{10:0.000}\n",
                    mode, sigma, phase, s.T, s.In.x, s.In.y, s.In.z, s.Out.x, s.Out.y, s.Out.z, s.ErrDeg);
        }

        private static void Finish(bool ok, string why, List<string> report)
        {
            // Resets noise here too, because the early timeouts in Run reach Finish without the
            // normal cleanup.
            AxeAvionicsController.TestNoiseOverride = -1f;
            // The counts come from the PASS and FAIL prefixes that Check writes into the report.
            Debug.Log(Tag + "RESULT " + (ok ? "PASS" : "FAIL") + (why != null ? " -- " + why : "")
                      + " (" + report.Count(r => r.StartsWith("PASS")) + " passed, "
                      + report.Count(r => r.StartsWith("FAIL")) + " failed)");
            if (AutoTestConfig.QuitWhenDone)
            {
                Debug.Log("[AXE][AutoTest] Avionics flight test finished; quitting KSP.");
                AutoTestUtil.HardQuit();
            }
        }
    }
}
