/*
 * The rules behind avionics control: how much a vessel may steer (ShouldLock), the steering noise
 * an over-capacity vessel gets (NoiseFor: none up to its rated mass, then growing with the
 * overload, full at twice the rating), and the noise itself. The three noise helpers scale the
 * commanded axes, so a zero command stays zero and a zero magnitude passes the command through:
 * adversarial noise eats into a held command the longer it is held, chaos jitters each axis, and
 * misdirection leaks part of each axis into the next one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RPAxe
{
    public static class AxeControlLockerUtils
    {
        /// <summary>Unlocked: full steering. Axial: thrust along the spin axis only. Locked: throttle and staging only.</summary>
        public enum LockLevel { Unlocked, Axial, Locked }

        /// <summary>Set by ComputeArmed: true while something commands the attitude.</summary>
        public static bool Armed;

        /// <summary>Frequency of the noise in Hz, set by the controller from the vessel's mass.</summary>
        public static float EffectiveNoiseHz = 1f;

        private static System.Random _misdirect = new System.Random(0);
        private static float _adversarial;

        /// <summary>Noise for a mass-to-capacity ratio: 0 up to 1, then the overload, at most 1.</summary>
        public static float NoiseFor(float ratio) => ratio <= 1f ? 0f : Mathf.Clamp01(ratio - 1f);

        /// <summary>Heavier vessels answer slower: 4 Hz at 1 t or less, 1 Hz at 16 t, at least 0.25 Hz.</summary>
        public static float HzForMass(float massTons) => Mathf.Clamp(4f / Mathf.Sqrt(Mathf.Max(massTons, 1f)), 0.25f, 4f);

        public static float PartDryMassTons(Part p) => p == null ? 0f : p.mass;

        /// <summary>Mass of the launch clamps, which stay on the ground.</summary>
        public static float ClampMassTons(List<Part> parts)
        {
            float m = 0f;
            if (parts == null) return m;
            foreach (Part p in parts)
                if (p != null && p.Modules.Contains("LaunchClamp")) m += p.mass + p.GetResourceMass();
            return m;
        }

        /// <summary>Vessel mass with every tank full, launch clamps left out.</summary>
        public static float FullTankMassTons(List<Part> parts)
        {
            float m = 0f;
            if (parts == null) return m;
            foreach (Part p in parts)
            {
                if (p == null || p.Modules.Contains("LaunchClamp")) continue;
                m += p.mass;
                foreach (PartResource r in p.Resources)
                    m += (float)(r.maxAmount * (r.info?.density ?? 0f));
            }
            return m;
        }

        private static void Survey(List<Part> parts, out float capacity, out float mass, out bool axial, out bool crewed, out int sources, out bool reference)
        {
            capacity = 0f; mass = 0f; axial = false; crewed = false; sources = 0; reference = false;
            if (parts == null) return;
            foreach (Part p in parts)
            {
                if (p == null || p.Modules.Contains("LaunchClamp")) continue;
                mass += p.mass + p.GetResourceMass();
                if (p.protoModuleCrew.Count > 0) crewed = true;
                ModuleAxeAvionics m = p.FindModuleImplementing<ModuleAxeAvionics>();
                if (m != null && m.GuidanceActive) { capacity = Mathf.Max(capacity, m.capacityTons); sources++; }
                if (m != null && m.AxialActive) axial = true;
                if (m != null && m.ProvidesAttitudeReference) reference = true;
                ModuleAxeFixedAvionics f = p.FindModuleImplementing<ModuleAxeFixedAvionics>();
                if (f != null) { capacity = Mathf.Max(capacity, f.CapacityTons); sources++; reference |= f.ProvidesAttitudeReference; }
            }
        }

        /// <summary>
        /// The control level of a vessel: a crew has control; guidance rated for some mass leaves
        /// steering free with the noise of its overload; an unguided core that allows it gives axial
        /// thrust; anything else is locked.
        /// </summary>
        public static LockLevel ShouldLock(List<Part> parts, out float maxCapacity, out float vesselMass, out float noise)
        {
            Survey(parts, out maxCapacity, out vesselMass, out bool axial, out bool crewed, out _, out _);
            noise = 0f;
            if (crewed) return LockLevel.Unlocked;
            if (maxCapacity > 0f)
            {
                noise = NoiseFor(vesselMass / maxCapacity);
                return LockLevel.Unlocked;
            }
            return axial ? LockLevel.Axial : LockLevel.Locked;
        }

        /// <summary>The same verdict as readouts: overload fraction, guidance sources, attitude reference (1 or 0), crew.</summary>
        public static LockLevel ShouldLock(List<Part> parts, out float over, out float sources, out float assist, out bool bypassed)
        {
            Survey(parts, out float capacity, out float mass, out bool axial, out bypassed, out int n, out bool reference);
            over = capacity > 0f ? Mathf.Max(0f, mass / capacity - 1f) : 0f;
            sources = n;
            assist = reference ? 1f : 0f;
            if (bypassed || capacity > 0f) return LockLevel.Unlocked;
            return axial ? LockLevel.Axial : LockLevel.Locked;
        }

        public static string DescribePenalty(float noise) =>
            noise <= 0f ? "clean" : noise >= 1f ? "no usable steering (full noise)" : string.Format("{0:P0} steering noise", noise);

        public static string Alarm(string text) => "<color=#ff5555>" + text + "</color>";

        /// <summary>A mass against a capacity: within rating, or over it with the noise that gives.</summary>
        public static string Verdict(float massTons, float capacityTons, float ratedTons, bool bypassed)
        {
            if (bypassed) return "clean — crewed pod has control";
            if (capacityTons <= 0f) return "no guidance";
            string ratio = string.Format("{0:N2} t / {1:N2} t", massTons, ratedTons);
            return massTons <= capacityTons ? ratio + " — within rating" : Alarm(ratio + " — " + DescribePenalty(NoiseFor(massTons / capacityTons)));
        }

        /// <summary>Armed while the pilot steers or an autopilot holds a target.</summary>
        public static bool ComputeArmed(FlightCtrlState st, bool autopilotTarget)
        {
            Armed = autopilotTarget || (st != null && Mathf.Abs(st.pitch) + Mathf.Abs(st.yaw) + Mathf.Abs(st.roll) > 0.01f);
            return Armed;
        }

        public static void SeedMisdirect(int seed) => _misdirect = new System.Random(seed);

        public static void ResetAdversarial() => _adversarial = 0f;

        /// <summary>A held command is eaten away: by up to the magnitude, growing each frame it is held.</summary>
        public static void ApplyAdversarial(ref float pitch, ref float yaw, ref float roll, float magnitude)
        {
            if (magnitude <= 0f) { _adversarial = 0f; return; }
            _adversarial = Mathf.Min(1f, _adversarial + Time.fixedDeltaTime * EffectiveNoiseHz);
            float keep = 1f - magnitude * _adversarial;
            pitch *= keep; yaw *= keep; roll *= keep;
        }

        /// <summary>Each axis is scaled by a random factor within ±magnitude.</summary>
        public static void ApplyChaos(ref float pitch, ref float yaw, ref float roll, float magnitude)
        {
            if (magnitude <= 0f) return;
            pitch *= 1f + magnitude * (float)(_misdirect.NextDouble() * 2 - 1);
            yaw *= 1f + magnitude * (float)(_misdirect.NextDouble() * 2 - 1);
            roll *= 1f + magnitude * (float)(_misdirect.NextDouble() * 2 - 1);
        }

        /// <summary>Part of each axis goes to the next one (pitch to yaw, yaw to roll, roll to pitch).</summary>
        public static void ApplyMisdirect(ref float pitch, ref float yaw, ref float roll, float magnitude)
        {
            if (magnitude <= 0f) return;
            float w = magnitude * (float)_misdirect.NextDouble() * 0.5f;
            float p = pitch, y = yaw, r = roll;
            pitch = p * (1f - w) + r * w;
            yaw = y * (1f - w) + p * w;
            roll = r * (1f - w) + y * w;
        }
    }
}
