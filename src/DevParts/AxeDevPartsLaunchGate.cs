/*
 * Harmony prefix on FlightDriver.StartWithNewLaunch. In career mode outside simulated flights, it
 * reads the craft file being launched. If the craft holds researched-unpaid parts, it cancels that
 * launch and shows a purchase dialog. The pay button calls Purchase; on success it sets a one-shot
 * flag and calls StartWithNewLaunch again with the same arguments. The prefix sees the flag,
 * clears it and lets that second call through. Choosing to go back leaves the launch cancelled
 * and disarms an airlaunch armed for it.
 */
using System;
using System.Collections.Generic;
using System.Text;

using HarmonyLib;

using UnityEngine;

namespace RPAxe.DevParts
{
    /// <summary>
    /// Launch gate: intercepts FlightDriver.StartWithNewLaunch; when the craft being
    /// launched uses researched-but-unpaid parts, offers to unlock them (paying their
    /// entry costs) before flying. Simulated flights skip the gate.
    /// </summary>
    [HarmonyPatch(typeof(FlightDriver), nameof(FlightDriver.StartWithNewLaunch))]
    internal static class AxeDevPartsLaunchGate
    {
        static bool _paid; // re-entry bypass after the player pays/decides

        static bool Prefix(string fullFilePath, string missionFlagURL, string launchSiteName, VesselCrewManifest manifest)
        {
            // The flag is used up by the next launch call, so the re-issued launch passes once and
            // later launches are checked again.
            if (_paid) { _paid = false; return true; }
            try
            {
                if (!AxeDevParts.IsCareer) return true;
                if (RPAxe.Simulation.AxeSimulation.IsSimulatedFlight) return true;
                var parts = AxeDevParts.UnpaidPartsInCraft(fullFilePath);
                // With no unpaid parts the launch proceeds untouched.
                if (parts.Count == 0) return true;

                ShowPurchaseDialog(parts, () =>
                {
                    _paid = true;
                    FlightDriver.StartWithNewLaunch(fullFilePath, missionFlagURL, launchSiteName, manifest);
                });
                // Returning false skips the original method, so no flight starts unless the player
                // pays.
                return false;
            }
            catch (Exception e)
            {
                Debug.LogError("[AXE][DevParts] Launch gate failed, allowing launch: " + e);
                // Any error in the check lets the launch go ahead instead of blocking it.
                return true;
            }
        }

        static void ShowPurchaseDialog(List<AvailablePart> parts, Callback onPaid)
        {
            double cost = AxeDevParts.UnlockCost(parts);
            // A missing Funding instance counts as unaffordable, so only the back button is
            // offered.
            bool canAfford = Funding.Instance != null && Funding.Instance.Funds >= cost;
            const string fundsSym = "<sprite=\"CurrencySpriteAsset\" name=\"Funds\" tint=1>";

            var sb = new StringBuilder();
            sb.AppendLine("This vessel uses parts you have researched but not yet paid the entry cost for:\n");
            // At most 12 parts are listed: with 15 parts, 12 lines appear plus "… and 3 more",
            // while the total still covers all 15.
            for (int i = 0; i < parts.Count && i < 12; i++)
                sb.AppendLine($"  • {parts[i].title}  —  {fundsSym}{parts[i].entryCost:N0}");
            if (parts.Count > 12)
                sb.AppendLine($"  … and {parts.Count - 12} more");
            sb.AppendLine($"\nTotal: {fundsSym}{cost:N0}");
            if (!canAfford)
                sb.AppendLine($"\n<color=#ff8000>You cannot afford this — you have {fundsSym}{(Funding.Instance?.Funds ?? 0):N0}.</color>");
            else
                sb.AppendLine("\n(Simulating this craft would cost nothing.)");

            string unlock = $"Unlock {parts.Count} part{(parts.Count > 1 ? "s" : "")} for {fundsSym}{cost:N0} and launch";
            var buttons = new List<DialogGUIButton>
            {
                new DialogGUIButton("Back to editor", RPAxe.Airlaunch.AxeAirlaunchEditor.Disarm),
            };
            // The unlock button exists only when the craft is affordable; Purchase checks funds
            // again when the button is clicked.
            if (canAfford)
                buttons.Add(new DialogGUIButton(unlock, () =>
                {
                    if (AxeDevParts.Purchase(parts, out string err)) onPaid();
                    else ScreenMessages.PostScreenMessage("Could not unlock parts: " + err, 6f, ScreenMessageStyle.UPPER_CENTER);
                }));

            PopupDialog.SpawnPopupDialog(
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new MultiOptionDialog(
                    "AxeDevPartsPurchase",
                    sb.ToString(),
                    "Unpaid parts",
                    HighLogic.UISkin,
                    new Rect(0.5f, 0.5f, 320, 100),
                    new DialogGUIFlexibleSpace(),
                    new DialogGUIVerticalLayout(buttons.ToArray())),
                false, HighLogic.UISkin, true, "");
        }
    }
}
