/*
 * Finds parts whose tech is researched but which are not yet paid for, and toggles their
 * experimental status so the editor can offer them. At launch it reads a saved craft file,
 * collects those parts, totals their entry costs and pays for them. SetEnabled writes the
 * scenario's switch and then marks or unmarks the whole set. Purchase takes the list from
 * UnpaidPartsInCraft and checks the summed cost against funds. It deducts the total once, then
 * records each part and its same-node sister parts as purchased and clears their experimental
 * flag.
 */
using System.Collections.Generic;

using UnityEngine;

namespace RPAxe.DevParts
{
    /// <summary>
    /// Shared state + helpers for the developer-parts feature: register every
    /// researched-but-unpaid part as an "Experimental" part, and at launch collect the
    /// unpaid-but-researched parts on the craft — charging their entryCost and clearing
    /// their experimental status.
    /// </summary>
    public static class AxeDevParts
    {
        public static bool IsCareer =>
            HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.CAREER;

        /// <summary>
        /// Reads false whenever no scenario instance exists.
        /// </summary>
        public static bool Enabled =>
            AxeDevPartsScenario.Instance != null && AxeDevPartsScenario.Instance.DevPartsOn;

        public static void SetEnabled(bool on)
        {
            if (AxeDevPartsScenario.Instance == null)
            {
                Debug.LogWarning("[AXE][DevParts] No scenario module; toggle ignored.");
                return;
            }
            AxeDevPartsScenario.Instance.DevPartsOn = on;
            // Every researched-unpaid part is marked or unmarked at once, so the change takes
            // effect without an editor reload.
            if (on) MarkAllUnpaidExperimental();
            else UnmarkAllUnpaidExperimental();
            Debug.Log($"[AXE][DevParts] {(on ? "enabled" : "disabled")}.");
        }

        /// <summary>Researched (tech available) but not paid for yet — the dev-parts set.</summary>
        public static bool IsUnlockedButNotPurchased(AvailablePart ap)
        {
            if (ap == null || ResearchAndDevelopment.Instance == null || string.IsNullOrEmpty(ap.TechRequired))
                return false;
            var ts = ResearchAndDevelopment.Instance.GetTechState(ap.TechRequired);
            // A part qualifies only when its tech node is in the Available state and the part is
            // absent from that node's purchased list. A part with no TechRequired never qualifies.
            return ts != null && ts.state == RDTech.State.Available && !ts.partsPurchased.Contains(ap);
        }

        /// <summary>Every researched-unpaid part becomes experimental.</summary>
        public static void MarkAllUnpaidExperimental()
        {
            if (!IsCareer || ResearchAndDevelopment.Instance == null) return;
            // Parts that are already experimental are skipped, so each is added at most once.
            foreach (var ap in PartLoader.LoadedPartsList)
                if (IsUnlockedButNotPurchased(ap) && !ResearchAndDevelopment.IsExperimentalPart(ap))
                    ResearchAndDevelopment.AddExperimentalPart(ap);
        }

        public static void UnmarkAllUnpaidExperimental()
        {
            if (!IsCareer || ResearchAndDevelopment.Instance == null) return;
            // Only researched-unpaid parts lose the flag. Experimental parts outside that set keep
            // it.
            foreach (var ap in PartLoader.LoadedPartsList)
                if (IsUnlockedButNotPurchased(ap))
                    ResearchAndDevelopment.RemoveExperimentalPart(ap);
        }

        /// <summary>Unique, unpaid-but-researched parts used by a .craft file.</summary>
        public static List<AvailablePart> UnpaidPartsInCraft(string craftPath)
        {
            var result = new List<AvailablePart>();
            if (!IsCareer || ResearchAndDevelopment.Instance == null || string.IsNullOrEmpty(craftPath))
                return result;
            // Reads the saved craft from disk, so the list reflects the file that the launch is
            // given.
            var root = ConfigNode.Load(craftPath);
            if (root == null) return result;
            var seen = new HashSet<string>();
            foreach (var pn in root.GetNodes("PART"))
            {
                string cfg = pn.GetValue("part");
                if (string.IsNullOrEmpty(cfg)) continue;
                // Turns the stored part value into a part name, so every copy of the same part
                // maps to one name.
                string name = KSPUtil.GetPartName(cfg);
                // The HashSet keeps each part type once, so a craft with four copies of one tank
                // charges that tank's entry cost once.
                if (!seen.Add(name)) continue;
                var ap = PartLoader.getPartInfoByName(name);
                if (ap != null && IsUnlockedButNotPurchased(ap)) result.Add(ap);
            }
            return result;
        }

        public static double UnlockCost(List<AvailablePart> parts)
        {
            double total = 0;
            // Sums entry costs of the unique parts; for example, parts costing 800 and 1,200 give
            // 2,000, and an empty list gives 0.
            foreach (var ap in parts) total += ap.entryCost;
            return total;
        }

        /// <summary>Launch: deduct funds, mark paid, notify the game.</summary>
        public static bool Purchase(List<AvailablePart> parts, out string err)
        {
            err = null;
            // Having nothing to buy counts as success, so the caller can go ahead and launch.
            if (parts == null || parts.Count == 0) return true;
            if (Funding.Instance == null || ResearchAndDevelopment.Instance == null)
            {
                err = "Career systems unavailable.";
                return false;
            }
            double cost = UnlockCost(parts);
            // The whole total must be affordable; otherwise nothing is charged and no part is
            // marked.
            if (Funding.Instance.Funds < cost)
            {
                err = "Insufficient funds.";
                return false;
            }
            // Funds are taken in one transaction, under the R&D part-purchase reason, before any
            // part is marked.
            Funding.Instance.AddFunds(-cost, TransactionReasons.RnDPartPurchase);
            foreach (var ap in parts)
                MarkPurchased(ap);
            // Refreshes the editor part list when one exists, so the newly paid parts show up as
            // normal parts.
            KSP.UI.Screens.EditorPartList.Instance?.Refresh();
            Debug.Log($"[AXE][DevParts] Unlocked {parts.Count} part(s) for {cost:N0} funds at launch.");
            return true;
        }

        static void MarkPurchased(AvailablePart ap)
        {
            var node = ResearchAndDevelopment.Instance.GetTechState(ap.TechRequired);
            if (node == null) return;
            AddPurchased(node, ap);
            // identicalParts is split on commas, and each name has underscores turned into dots
            // before lookup. Only sisters in the same tech node are marked, and they add nothing
            // to the charge.
            if (!string.IsNullOrEmpty(ap.identicalParts))
                foreach (string id in ap.identicalParts.Split(','))
                {
                    var sister = PartLoader.getPartInfoByName(id.Replace('_', '.').Trim());
                    if (sister != null && sister.TechRequired == ap.TechRequired)
                        AddPurchased(node, sister);
                }
        }

        static void AddPurchased(ProtoTechNode node, AvailablePart ap)
        {
            if (!node.partsPurchased.Contains(ap))
            {
                node.partsPurchased.Add(ap);
                // The purchase event is fired while costsFunds is false, because funds were
                // already deducted above; the flag is then set back to true.
                ap.costsFunds = false;
                GameEvents.OnPartPurchased.Fire(ap);
                ap.costsFunds = true;
            }
            // Runs even for an already purchased part, so every part passed in ends with its
            // experimental flag cleared.
            ResearchAndDevelopment.RemoveExperimentalPart(ap);
        }
    }
}
