/*
 * Feeds the active vessel's control state through AxeAvionicsController.ApplyDegradation once the
 * flight input of the frame is complete: a postfix on Vessel.FeedInputFeed at the lowest priority,
 * so the player's, the autopilot's and every other mod's input is already in it.
 */
using HarmonyLib;

namespace RPAxe
{
    [HarmonyPatch(typeof(Vessel), "FeedInputFeed")]
    internal static class AxeFlightControlLast
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Vessel __instance)
        {
            if (__instance == FlightGlobals.ActiveVessel)
                AxeAvionicsController.Instance?.ApplyDegradation(__instance.ctrlState);
        }
    }
}
