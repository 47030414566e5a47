/*
 * Three Harmony patches on ModuleROHeatshield, found by type name. Each Prepare returns false when
 * the type or method is absent, which makes Harmony skip that patch. ApplyPreset's prefix and
 * finalizer raise and lower the shared ApplyPresetDepth counter. The UpdatePAW prefix reads that
 * counter and lets the original run only while the depth is above zero. The OnStart postfix hides
 * the heat-shield type field in the editor when it offers one choice or none.
 */
using System.Reflection;
using HarmonyLib;

namespace RPAxe
{
    // Counts how deep ModuleROHeatshield.ApplyPreset is running; the Finalizer
    // unwinds the count even when ApplyPreset throws.
    [HarmonyPatch]
    internal static class AxeRoHeatshieldApplyPresetScope
    {
        private static MethodBase _applyPreset;

        /// <summary>
        /// The handle found here is stored for TargetMethod, which Harmony calls after Prepare has
        /// succeeded.
        /// </summary>
        private static bool Prepare()
        {
            System.Type t = AccessTools.TypeByName(AxeRoHeatshieldPawShared.ModuleTypeName);
            if (t == null) return false;
            _applyPreset = AccessTools.Method(t, "ApplyPreset");
            return _applyPreset != null;
        }

        private static MethodBase TargetMethod() => _applyPreset;

        private static void Prefix()
        {
            AxeRoHeatshieldPawShared.ApplyPresetDepth++;
        }

        /// <summary>
        /// The finalizer runs after ApplyPreset whether it returns or throws, so every increment is
        /// matched. Without it, an exception would leave the depth raised and let UpdatePAW run
        /// from then on.
        /// </summary>
        private static void Finalizer()
        {
            AxeRoHeatshieldPawShared.ApplyPresetDepth--;
        }
    }

    // UpdatePAW runs only while inside ApplyPreset.
    [HarmonyPatch]
    internal static class AxeRoHeatshieldSkipPawRebuild
    {
        private static MethodBase _updatePaw;

        private static bool Prepare()
        {
            System.Type t = AccessTools.TypeByName(AxeRoHeatshieldPawShared.ModuleTypeName);
            if (t == null) return false;
            _updatePaw = AccessTools.Method(t, "UpdatePAW");
            return _updatePaw != null;
        }

        private static MethodBase TargetMethod() => _updatePaw;

        /// <summary>
        /// Returning false skips the original UpdatePAW. Calls outside ApplyPreset see depth 0 and
        /// are dropped, and a call nested inside ApplyPreset sees depth 1 and runs.
        /// </summary>
        private static bool Prefix()
        {
            return AxeRoHeatshieldPawShared.ApplyPresetDepth > 0;
        }
    }

    // After the module's OnStart, in the editor: show the heat-shield type selector
    // only when it offers more than one preset.
    [HarmonyPatch]
    internal static class AxeRoHeatshieldHideSinglePreset
    {
        private static MethodBase _onStart;

        private static bool Prepare()
        {
            System.Type t = AccessTools.TypeByName(AxeRoHeatshieldPawShared.ModuleTypeName);
            if (t == null) return false;
            _onStart = AccessTools.Method(t, "OnStart");
            return _onStart != null;
        }

        private static MethodBase TargetMethod() => _onStart;

        private static void Postfix(PartModule __instance)
        {
            if (!HighLogic.LoadedSceneIsEditor) return;

            BaseField f = __instance.Fields["heatShieldType"];
            if (f == null) return;

            var opts = f.uiControlEditor as UI_ChooseOption;
            if (opts?.options == null) return;

            // With one option the field is hidden, and with two or more it is shown. The
            // original's own editor visibility is overwritten either way.
            f.guiActiveEditor = opts.options.Length > 1;
        }
    }

}
