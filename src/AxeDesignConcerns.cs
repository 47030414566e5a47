/*
 * Adds three stock preflight tests, NoControlSources, ParachuteOnEngineStage and
 * KerbalSeatCollision, to the engineer's report each time its stock design concerns are created.
 */
using HarmonyLib;
using KSP.UI.Screens;

namespace RPAxe
{
    [HarmonyPatch(typeof(EngineersReport))]
    internal static class AxeDesignConcerns
    {
        [HarmonyPostfix, HarmonyPatch("CreateStockDesignConcern")]
        internal static void Postfix_CreateStockDesignConcern(EngineersReport __instance)
        {
            __instance.AddTest(new PreFlightTests.NoControlSources());
            __instance.AddTest(new PreFlightTests.ParachuteOnEngineStage());
            __instance.AddTest(new PreFlightTests.KerbalSeatCollision());
        }
    }
}
