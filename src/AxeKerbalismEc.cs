/*
 * Rewrites Kerbalism's electric-charge figures into watts inside Harmony hooks that are installed
 * elsewhere. Solar-panel status text and part-info rows are converted directly inside their own
 * patched calls. The planner and vessel-info report use static flags instead: hooks on the
 * enclosing calls set and clear JustRanAnalyze, PlannerIsEC, IsRenderSupplies and TelemetryIsEC.
 * The rate-formatter and panel prefixes read those flags to decide whether to convert. The flags
 * depend on call order: analysis before panel rows, and a tooltip or render prefix before the rate
 * calls inside it, with the postfix after.
 */
using HarmonyLib;
using KERBALISM;
using KERBALISM.Planner;
using UnityEngine;

namespace RPAxe
{
    // Display EC as watts. Stock Kerbalism shows the electric-charge rate in kW / kWh. These
    // Harmony patches rewrite the EC rows of the part panel, the planner and the vessel-info
    // report into watts. Everything else (kJ / g / L / u) is unaffected.
    internal static class AxeKerbalismEc
    {
        // Set once the planner's resource analysis has run: from there every row added to the
        // planner panel, up to the duration row, is a rate converted for display.
        internal static bool JustRanAnalyze;
        // Set while the planner tooltip of the ElectricCharge resource is built.
        internal static bool PlannerIsEC;
        // Same idea for the vessel-info report (Telemetry.Render_supplies): set while it renders,
        // and while the current supply row there is EC.
        internal static bool IsRenderSupplies;
        internal static bool TelemetryIsEC;

        /// <summary>
        /// The display name is looked up once, on the first EcName call, and never refreshed; later
        /// calls return the stored string.
        /// </summary>
        private static bool _needName = true;
        private static string _ecName;
        private static string EcName()
        {
            if (_needName)
            {
                _ecName = PartResourceLibrary.Instance.GetDefinition("ElectricCharge").displayName;
                _needName = false;
            }
            return _ecName;
        }

        // The SolarPanelFixer status line: this postfix rewrites the already-formatted status text.
        internal static void SolarPanelFixer_Update_Postfix(SolarPanelFixer __instance)
        {
            // The rate is taken from currentOutput, not parsed from the text, and scaled by 1000;
            // for example, an output of 0.25 becomes 250 before PrintSI formats it with the W
            // unit.
            int idx = __instance.panelStatus.IndexOf(__instance.EcUIUnit);

            // EC unit not in the status text (no rate to convert).
            if (idx == -1)
                return;

            int unitLen = __instance.EcUIUnit.Length;
            string wattsRate = KSPUtil.PrintSI(__instance.currentOutput * 1000.0, "W");

            // Everything up to and including the EC unit becomes the watts rate; whatever
            // follows the unit is kept.
            __instance.panelStatus = __instance.panelStatus.Length > idx + unitLen
                ? wattsRate + __instance.panelStatus.Substring(idx + unitLen)
                : wattsRate;
        }

        // Part-info panel: the whole breakdown passes through Specifics.Add, so the prefix is
        // restricted to exact EC-rate labels. Other labels (Crew, Mass…) pass untouched.
        internal static void Specifics_Add_Prefix(ref string label, ref string value)
        {
            // Rows with no value are skipped, so HumanRateToSI never sees an empty string from
            // this hook.
            if (string.IsNullOrEmpty(value))
                return;

            // Labels must match exactly, including the localized ElectricCharge display name from
            // EcName; any other label keeps its stock text.
            if (label == Local.Module_Experiment_Specifics_info9
                || label == Local.Harvester_info7
                || label == "EC/s"
                || label == Local.Laboratory_ECrate
                || label == Local.DataTransmitter_ECidle
                || label == Local.DataTransmitter_ECTX
                || label == EcName())
            {
                // Because value is passed by ref, the rewritten text replaces the argument that
                // Specifics.Add receives.
                AxeKerbalismUnits.HumanRateToSI(ref value, "W", 1000.0, 3);
            }
        }

        /// <summary>
        /// Arms planner mode: every row added afterwards is converted until the duration row
        /// disarms it.
        /// </summary>
        internal static void ResourceSimulator_Analyze_Postfix() => JustRanAnalyze = true;

        internal static void Panel_AddContent_Prefix(string label, ref string value)
        {
            if (!JustRanAnalyze)
                return;
            // The duration row is not converted and ends the block, so later rows pass through in
            // stock form until the next analysis.
            if (label == Local.Planner_duration)
            {
                JustRanAnalyze = false;
                return;
            }
            if (label == Local.Planner_storage)
                return; // a storage amount — not a rate; pass through untouched
            AxeKerbalismUnits.HumanRateToSI(ref value, "W", 1000.0, 3);
        }

        // Planner tooltip: rates are converted only while the EC resource's tooltip is built.
        internal static void SimulatedResource_Tooltip_Prefix(SimulatedResource __instance)
            => PlannerIsEC = __instance.resource_name == "ElectricCharge";
        /// <summary>
        /// Clearing here makes HumanReadableRate calls outside this tooltip use stock formatting
        /// again.
        /// </summary>
        internal static void SimulatedResource_Tooltip_Postfix() => PlannerIsEC = false;

        internal static void Telemetry_RenderSupplies_Prefix() => IsRenderSupplies = true;
        internal static void Telemetry_RenderSupplies_Postfix()
        {
            // Both flags are reset so an EC marker left by the last supply row cannot leak into
            // later rate formatting.
            IsRenderSupplies = false;
            TelemetryIsEC = false;
        }

        // When not in either mode, defer to stock untouched. The trailing digit of the precision
        // format gives the number of decimals.
        internal static bool Lib_HumanReadableRate_Prefix(double rate, string precision, ref string __result)
        {
            // Returning true lets the stock formatter run; returning false skips it and keeps
            // __result.
            if (!PlannerIsEC && !TelemetryIsEC)
                return true;
            // Defaults to 3 decimals when precision does not end in a digit; a precision ending in
            // '2' gives 2 decimals, so a rate of 0.0125 becomes 12.5 formatted in W with 2
            // decimals.
            int decimals = 3;
            char p = precision[precision.Length - 1];
            if (char.IsDigit(p))
                decimals = (int)char.GetNumericValue(p);
            __result = KSPUtil.PrintSI(rate * 1000.0, "W", decimals);
            return false;
        }

        internal static void Lib_SpacesOnCaps_Prefix(string s)
        {
            // Called once per supply row while rendering — marks whether the row is EC, which the
            // rate prefix above keys on.
            if (IsRenderSupplies)
                TelemetryIsEC = s == EcName();
        }
    }
}
