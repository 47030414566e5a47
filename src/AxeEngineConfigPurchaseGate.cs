/*
 * Gates engine configuration choices in the Real Fuels config window. Each row's action is
 * replaced by a wrapper that runs it only when the config is unlocked for the part, and otherwise
 * posts a screen message giving the missing research or the entry cost. Two patch classes target
 * DrawActionCell, and each Prepare checks the method's parameter names so that only the class
 * matching the present signature is applied. Both use Gate, which captures the module and node at
 * draw time and checks the unlock state at click time.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RealFuels;
using UnityEngine;

namespace RPAxe
{
    // Wraps the action of an engine config row: an unlocked config runs the original action,
    // a locked one is refused with an on-screen message giving the reason.
    [HarmonyPatch(typeof(EngineConfigGUI), "DrawActionCell")]
    internal static class AxeEngineConfigPurchaseGate
    {
        /// <summary>
        /// Reads the GUI's private _module field, the module whose part the unlock check is made
        /// against.
        /// </summary>
        private static readonly AccessTools.FieldRef<EngineConfigGUI, ModuleEngineConfigsBase> ModuleOf =
            AccessTools.FieldRefAccess<EngineConfigGUI, ModuleEngineConfigsBase>("_module");

        /// <summary>
        /// Returning false makes Harmony skip this class, so it applies only when DrawActionCell
        /// takes a parameter named apply.
        /// </summary>
        private static bool Prepare() => AxeEngineConfigGateShared.HasParameter("apply");

        [HarmonyPrefix]
        internal static void Prefix(EngineConfigGUI __instance, ConfigNode node, ref Action apply)
        {
            Action gated = Gate(__instance, node, apply);
            // A null result means nothing could be wrapped, so the original action stays in place.
            if (gated != null) apply = gated;
        }

        internal static Action Gate(EngineConfigGUI gui, ConfigNode node, Action apply)
        {
            if (apply == null || node == null) return null;
            ModuleEngineConfigsBase module;
            try { module = ModuleOf(gui); }
            catch (Exception e) { Debug.LogError("[AXE] Engine config gate: cannot read _module: " + e); return null; }
            if (module == null) return null;

            // The unlock test runs inside the delegate, at click time, so a config bought after
            // the row was drawn works at once.
            return delegate ()
            {
                if (EngineConfigTechLevels.UnlockedConfig(node, module.part)) { apply(); return; }
                Refuse(node, module);
            };
        }

        private static void Refuse(ConfigNode node, ModuleEngineConfigsBase module)
        {
            string reason;
            try
            {
                // There are two refusal cases. A config whose tech is not researched names that
                // tech. A researched but unbought config shows its entry cost, which is 0 when no
                // cost manager exists.
                if (!EngineConfigTechLevels.CanConfig(node))
                {
                    string techRequired = node.GetValue("techRequired");
                    string tech = string.IsNullOrEmpty(techRequired) ? null : ResearchAndDevelopment.GetTechnologyTitle(techRequired);
                    reason = "Not researched yet: " + (string.IsNullOrEmpty(tech) ? "this configuration" : tech);
                }
                else
                {
                    double cost = EntryCostManager.Instance == null ? 0d : EntryCostManager.Instance.ConfigEntryCost(node.GetValue("name"));
                    reason = "Unlock this configuration first — " + cost.ToString("N0") + " funds";
                }
            }
            catch (Exception e)
            { Debug.LogError("[AXE] Engine config gate: refusal message failed: " + e); reason = "This configuration is not unlocked"; }

            ScreenMessages.PostScreenMessage(reason, 4f, ScreenMessageStyle.UPPER_LEFT);
        }
    }

    // Variant for a DrawActionCell that takes a cached row: the row's Apply is swapped for the gated
    // action before the call and restored afterwards.
    [HarmonyPatch(typeof(EngineConfigGUI), "DrawActionCell")]
    internal static class AxeEngineConfigPurchaseGateRows
    {
        private static FieldInfo _row, _node, _apply;

        private static bool Prepare()
        {
            if (!AxeEngineConfigGateShared.HasParameter("cached")) return false;
            _row = AccessTools.Field(AccessTools.Inner(typeof(EngineConfigGUI), "CachedRow"), "Row");
            if (_row == null) return false;
            _node = AccessTools.Field(_row.FieldType, "Node");
            _apply = AccessTools.Field(_row.FieldType, "Apply");
            return _node != null && _apply != null;
        }

        [HarmonyPrefix]
        internal static void Prefix(EngineConfigGUI __instance, object cached, out Action __state)
        {
            __state = null;
            if (cached == null) return;
            // The row is written back into cached after its Apply changes, because when Row is a
            // value type, GetValue returns a boxed copy.
            object row = _row.GetValue(cached);
            Action apply = _apply.GetValue(row) as Action;
            Action gated = AxeEngineConfigPurchaseGate.Gate(__instance, _node.GetValue(row) as ConfigNode, apply);
            if (gated == null) return;
            _apply.SetValue(row, gated);
            _row.SetValue(cached, row);
            // __state keeps the original action so that the finalizer can put it back.
            __state = apply;
        }

        /// <summary>
        /// A finalizer runs even when DrawActionCell throws, so the cached row never keeps the
        /// gated wrapper after this call.
        /// </summary>
        [HarmonyFinalizer]
        internal static void Finalizer(object cached, Action __state)
        {
            if (cached == null || __state == null) return;
            object row = _row.GetValue(cached);
            _apply.SetValue(row, __state);
            _row.SetValue(cached, row);
        }
    }

    // Tells which signature of DrawActionCell is present.
    internal static class AxeEngineConfigGateShared
    {
        internal static bool HasParameter(string name) =>
            AccessTools.Method(typeof(EngineConfigGUI), "DrawActionCell") is MethodInfo m
            && m.GetParameters().Any((ParameterInfo p) => p.Name == name);
    }
}
