/*
 * Adds to the R&D tech-node tooltip, and builds a one-line readout of facility perks at each
 * level. The Harmony postfix runs after each RDNode.UpdateGraphics. It rebuilds the tooltip's text
 * from the node caption, the node's assigned parts and any experiments that AxeTreeMeta lists for
 * the node's techID, and writes that text back through reflection. The reflection handles are
 * cached in static fields, so a missing handle turns the postfix into a no-op.
 * AxeFacilitiesSelfTest finds the live UpgradeableFacility objects by id and asks GameVariables
 * for each perk at every level, giving the level as a fraction from 0 to 1.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using KSP.UI.Screens;
using RPAxe.RnD;
using UnityEngine;

namespace RPAxe
{
    // List what a tech node grants in the R&D node tooltip: its assigned parts, and
    // the experiments the AXE node map attributes to it. Those experiments are fitted
    // from a part's Configure menu, so vanilla attributes nothing to the node.
    [HarmonyPatch(typeof(RDNode))]
    internal static class AxeNodePartsTooltip
    {
        /// <summary>
        /// Resolved once when the class loads. If either name is absent the handle is null, and the
        /// postfix returns at once on every call, leaving the stock tooltip in place.
        /// </summary>
        static readonly FieldInfo TooltipField = AccessTools.Field(typeof(RDNode), "tooltip");
        static readonly MethodInfo GetCaption = AccessTools.Method(typeof(RDNode), "GetTooltipCaption");
        /// <summary>
        /// The tooltip's concrete type is known only once a tooltip object exists, so its text
        /// field is looked up on first use. _textResolved stops repeated lookups even when the
        /// lookup found nothing.
        /// </summary>
        static FieldInfo _textField;
        static bool _textResolved;

        [HarmonyPostfix]
        [HarmonyPatch("UpdateGraphics")]
        internal static void Postfix_UpdateGraphics(RDNode __instance)
        {
            if (TooltipField == null || GetCaption == null || __instance.tech == null) return;

            List<AvailablePart> parts = __instance.tech.partsAssigned;
            bool hasVanillaParts = parts != null && parts.Count > 0;

            // experiment attribution from the tree metadata
            AxeTreeMeta.EnsureLoaded();
            AxeTreeMeta.ExperimentMeta[] experiments = null;
            if (!string.IsNullOrEmpty(__instance.tech.techID)
                && AxeTreeMeta.Nodes.TryGetValue(__instance.tech.techID, out AxeTreeMeta.NodeMeta meta))
            {
                experiments = meta.Experiments;
            }

            // A node with no parts and no mapped experiments keeps the tooltip the game wrote.
            if (!hasVanillaParts && experiments == null) return;

            object tooltip = TooltipField.GetValue(__instance);
            if (tooltip == null) return;

            if (!_textResolved)
            {
                _textField = AccessTools.Field(tooltip.GetType(), "textString");
                _textResolved = true;
            }
            if (_textField == null) return;

            // Starting from the caption makes each call replace the whole text, so repeated
            // UpdateGraphics calls do not stack the lists. A null caption becomes an empty start.
            var sb = new StringBuilder(GetCaption.Invoke(__instance, null) as string ?? "");

            if (hasVanillaParts)
            {
                sb.Append("\n\n<b>Parts:</b>");
                foreach (AvailablePart ap in parts)
                {
                    // Null entries in partsAssigned are skipped rather than printed.
                    if (ap != null) sb.Append('\n').Append(ap.title);
                }
            }

            if (experiments != null)
            {
                sb.Append("\n\n<b>Experiments:</b>");
                foreach (AxeTreeMeta.ExperimentMeta m in experiments)
                {
                    sb.Append('\n').Append(m.Name);
                    // A science value of zero or less prints the name alone. With Sci 5 the line
                    // reads "Name — 5 science".
                    if (m.Sci > 0) sb.Append(" — ").Append(m.Sci).Append(" science");
                }

                // if all experiments on this node share one group, name it.
                string group = experiments[0].Group;
                // The group starts as the first experiment's group, and the first mismatch clears
                // it to "". With groups A, A, B the plain footer is printed, and with A, A it
                // names A. An all-null group also gets the plain footer.
                foreach (AxeTreeMeta.ExperimentMeta m in experiments)
                {
                    if (m.Group != group) { group = ""; break; }
                }
                sb.Append(string.IsNullOrEmpty(group)
                    ? "\n<i>Fitted from a part's Configure menu.</i>"
                    : "\n<i>Fitted from a part's Configure menu (" + group + ").</i>");
            }

            // The text is written back into the tooltip object that UpdateGraphics just refreshed.
            _textField.SetValue(tooltip, sb.ToString());
        }
    }

    // Per-level perk readouts: launch-pad mass limit, mission-control contract limit,
    // R&D science cap and upgrade price.
    internal static class AxeFacilitiesSelfTest
    {
        /// <summary>
        /// Each section reports "NOT FOUND" on its own, so one missing building does not hide the
        /// others.
        /// </summary>
        internal static string SelfTestReport() =>
            "launchpad " + PadReport() + " | missionControl " + McReport() + " | rnd " + RndReport();

        private static Upgradeables.UpgradeableFacility Find(string id)
        {
            // Returns the first loaded facility whose id matches, or null. This is a scan of every
            // loaded object on each call.
            var all = UnityEngine.Object.FindObjectsOfType<Upgradeables.UpgradeableFacility>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].id == id) return all[i];
            }
            return null;
        }

        private static string PadReport()
        {
            var fac = Find("SpaceCenter/LaunchPad");
            if (fac == null) return "NOT FOUND";
            GameVariables gv = GameVariables.Instance;
            int max = fac.MaxLevel;
            var cells = new string[max + 1];
            for (int lvl = 0; lvl <= max; lvl++)
            {
                // The level becomes a fraction of MaxLevel. With MaxLevel 2, levels 0, 1 and 2
                // give 0, 0.5 and 1. With MaxLevel 0 the single level gives 0.
                float levelFrac = max > 0 ? (float)lvl / max : 0f;
                float mass = gv.GetCraftMassLimit(levelFrac, true);
                // Any limit at or above 1e12 is printed as "inf", and the rest with at most one
                // decimal.
                cells[lvl] = mass >= 1e12f ? "inf" : mass.ToString("0.#");
            }
            return "levels=" + (max + 1) + " curLevel=" + fac.FacilityLevel + " massLimit=[" + string.Join(", ", cells) + "]";
        }

        private static string McReport()
        {
            var fac = Find("SpaceCenter/MissionControl");
            if (fac == null) return "NOT FOUND";
            GameVariables gv = GameVariables.Instance;
            int max = fac.MaxLevel;
            var cells = new string[max + 1];
            for (int lvl = 0; lvl <= max; lvl++)
            {
                float levelFrac = max > 0 ? (float)lvl / max : 0f;
                int c = gv.GetActiveContractsLimit(levelFrac);
                // The contract limit prints "inf" only when it equals int.MaxValue.
                cells[lvl] = c >= int.MaxValue ? "inf" : c.ToString();
            }
            return "levels=" + (max + 1) + " curLevel=" + fac.FacilityLevel + " contractLimit=[" + string.Join(", ", cells) + "]";
        }

        private static string RndReport()
        {
            var fac = Find("SpaceCenter/ResearchAndDevelopment");
            if (fac == null) return "NOT FOUND";
            GameVariables gv = GameVariables.Instance;
            int max = fac.MaxLevel;
            var capCells = new string[max + 1];
            for (int lvl = 0; lvl <= max; lvl++)
            {
                float levelFrac = max > 0 ? (float)lvl / max : 0f;
                float cap = gv.GetScienceCostLimit(levelFrac);
                capCells[lvl] = cap >= 1e12f ? "inf" : cap.ToString("0.#");
            }
            // Prices cover upgrades to levels 1 through MaxLevel, so there is one cell fewer than
            // the science caps. The cost of reaching level lvl is read from UpgradeLevels[lvl],
            // and "?" is printed when that array is missing or too short.
            var costCells = new string[max];
            Upgradeables.UpgradeableObject.UpgradeLevel[] levels = fac.UpgradeLevels;
            for (int lvl = 1; lvl <= max; lvl++)
            {
                costCells[lvl - 1] = (levels != null && lvl < levels.Length) ? levels[lvl].levelCost.ToString("0") : "?";
            }
            return "levels=" + (max + 1) + " curLevel=" + fac.FacilityLevel
                + " sciCap=[" + string.Join(", ", capCells) + "]"
                + " price=[" + string.Join(", ", costCells) + "]";
        }
    }
}
