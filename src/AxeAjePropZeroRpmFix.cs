/*
 * Adds a Harmony prefix to an AJE propeller's Calculate method, found at run time by type name.
 * Prepare resolves the type, the method and ref accessors for three double fields, and returns
 * false to skip patching when any of them is missing. TargetMethod returns the method Prepare
 * stored, so it depends on Prepare running first, which Harmony's annotated patching guarantees.
 * The prefix then raises RPM before each calculation that has positive engine power.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RPAxe
{
    // AJE propellers can stay pinned at zero RPM. Fix: before Calculate runs with engine power
    // above zero, lift RPM to a floor — the prop's own MinRPM, or a floor derived from the engine
    // power, the time step and the prop's inertia (Ixx), whichever is higher. Never lowers RPM.
    // If AJE or its fields are missing, the patch is skipped and the stock path is kept.
    [HarmonyPatch]
    internal static class AxeAjePropZeroRpmFix
    {
        private const string PropTypeName = "AJE.AJEPropJSB";

        private const double FloorK = 91.18906528;

        private static MethodBase _calculate;
        private static AccessTools.FieldRef<object, double> _rpm;
        private static AccessTools.FieldRef<object, double> _minRpm;
        private static AccessTools.FieldRef<object, double> _ixx;

        private static bool Prepare()
        {
            var t = AccessTools.TypeByName(PropTypeName);
            if (t == null)
                return false; // AJE props not installed — skip silently
            _calculate = AccessTools.Method(t, "Calculate");
            if (_calculate == null)
                return false;
            try
            {
                // FieldRefAccess throws when a field is missing or is not a double; the catch
                // below turns that into a skipped patch.
                _rpm    = AccessTools.FieldRefAccess<double>(t, "RPM");
                _minRpm = AccessTools.FieldRefAccess<double>(t, "MinRPM");
                _ixx    = AccessTools.FieldRefAccess<double>(t, "Ixx");
            }
            catch (Exception e)
            {
                Debug.Log($"[AXE] AJE prop zero-RPM fix not applied: {e.Message}");
                return false;
            }
            return _rpm != null && _minRpm != null && _ixx != null;
        }

        private static MethodBase TargetMethod() => _calculate;

        private static void Prefix(object __instance, double EnginePower, double deltaTime)
        {
            // Zero or negative power leaves RPM alone, so an unpowered prop can still come to
            // rest.
            if (EnginePower <= 0.0)
                return;
            var rpm = _rpm(__instance);
            double floor = _minRpm(__instance);
            double ixx   = _ixx(__instance);
            // Without positive inertia and time step, only MinRPM applies. Example: power 1000,
            // deltaTime 0.02 and Ixx 1 give sqrt(FloorK × 20) ≈ sqrt(1823.8) ≈ 42.7, which is used
            // if it exceeds MinRPM.
            if (ixx > 0.0 && deltaTime > 0.0)
            {
                double floorRpm = Math.Sqrt(FloorK * EnginePower * deltaTime / ixx);
                if (floorRpm > floor)
                    floor = floorRpm;
            }
            // The write goes through the ref accessor, so it changes the instance's field
            // directly.
            if (rpm < floor)
                _rpm(__instance) = floor;
        }
    }
}
