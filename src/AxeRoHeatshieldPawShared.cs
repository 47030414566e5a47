/*
 * Holds the fully qualified heatshield module type name as a constant and one mutable static
 * integer, ApplyPresetDepth, shared across the process.
 */
namespace RPAxe
{
    /// <summary>
    /// Shared string literals and guards for the heatshield module and its Harmony patches.
    /// </summary>
    internal static class AxeRoHeatshieldPawShared
    {
        internal const string ModuleTypeName = "ROHeatshields.ModuleROHeatshield";

        internal static int ApplyPresetDepth;
    }
}
