/*
 * Builds a one-line console report from the live contract and strategy objects. SelfTestReport
 * joins a contract section and a strategy section with " || ", and each section appends either an
 * OK tag or a list of offenders for every check. Contract checks sort Contract Configurator types
 * by name prefix, then use three helpers that read requirements and behaviours to trace
 * dependencies and program gating. Strategy checks read the fundraising strategy's config and
 * converter effect, sample the commit range from GameVariables and evaluate both reputation
 * curves. Lookups that throw are caught and become report text or are skipped, so a partly loaded
 * game still yields a report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ContractConfigurator;
using HarmonyLib;
using RPAxe.Contracts;
using Strategies;
using Strategies.Effects;
using UnityEngine;

namespace RPAxe
{
    /// <summary>
    /// Answers "is AXE's economy wired as modelled?" by READING THE LIVE OBJECTS rather than the
    /// cfg files.
    ///
    /// CHECKS (each prints OK or the exact offender):
    ///   contracts  completion + seed contracts, charters, dependencies, program closure
    ///   budget     completion + seed funds against the 24,000,000-funds model
    ///   strategies fundraising requirement, commit range, conversion rate, reputation curves
    /// </summary>
    internal static class AxeEconomySelfTest
    {
        /// <summary>
        /// Target for completion plus seed rewards; with the 0.15 tolerance, totals from 20,400,000
        /// to 27,600,000 pass the drift check.
        /// </summary>
        private const double ExpectedChannel1 = 24_000_000;
        private const double BudgetTolerance = 0.15;

        /// <summary>
        /// Expected minRate and maxRate of the fundraising CurrencyConverter, compared with
        /// Mathf.Approximately in RateReport.
        /// </summary>
        private const float ExpectedFundraisingMinRate = 125f;
        private const float ExpectedFundraisingMaxRate = 157f;
        private const float ExpectedFundraisingMinShare = 0.55f;

        // STOCK values (Stock_Strategies.cfg); the fundraising requirement is expected to stay unpatched.
        private const float StockRequiredRepMin = -500f;
        private const float StockRequiredRepMax =  750f;

        // AxeReputationScale is expected to leave both reputation curves at 1 across the range; any
        // other value means the patch did not apply or has been overwritten.
        private const float RepCurveTolerance = 0.001f;
        // Both branches are sampled, the t<0 branch first.
        private static readonly float[] RepCurveSamples = { -1f, -0.5f, 0f, 0.25f, 0.5f, 0.75f, 1f };

        /// <summary>
        /// Expected commit values at t = 0, 0.5 and 1; its length also sets how many points
        /// StrategyReport samples.
        /// </summary>
        private static readonly float[] ExpectedCommitRange = { 0.5f, 0.75f, 1f };

        internal static string SelfTestReport()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(ContractReport());
            sb.Append(" || ");
            sb.Append(StrategyReport());
            return sb.ToString();
        }

        // ------------------------------------------------------------------ contracts

        private static string ContractReport()
        {
            List<ContractType> all;
            // Materialised once so every pass below sees the same snapshot; a throwing lookup ends
            // the contract section early with its message.
            try { all = ContractType.AllValidContractTypes.ToList(); }
            catch (Exception ex) { return "contracts: LOOKUP FAILED (" + ex.Message + ")"; }

            // An empty list stops here, before the zero-count warnings below would fire on a set
            // that is not loaded yet.
            if (all.Count == 0) { return "contracts: NONE LOADED (Contract Configurator not ready?)"; }

            // Completion contracts are picked by name prefix alone, whatever their reward; seed
            // contracts are the other named types with a positive reward, so unnamed types fall in
            // neither group.
            List<ContractType> budgeted = all.Where(c => c.name != null && c.name.StartsWith(AxeProgramHandler.CompletePrefix)).ToList();
            List<ContractType> paidNow =
                all.Where(c => c.name != null && !c.name.StartsWith(AxeProgramHandler.CompletePrefix) && c.rewardFunds > 0f).ToList();
            double completionFunds = budgeted.Sum(c => (double)c.rewardFunds);
            double seedFunds = paidNow.Sum(c => (double)c.rewardFunds);
            double total = completionFunds + seedFunds;

            // Names of the contracts that pay now, used to see whether a completion contract
            // depends on at least one of them.
            HashSet<string> paying = new HashSet<string>(paidNow.Select(c => c.name));

            // Flags completion contracts that have dependencies, none of which is a paying seed
            // contract; one with no CompleteContract requirement at all is not flagged. Each call
            // re-enumerates the requirements.
            List<string> paysLate = budgeted.Where(c => CompleteContractTargets(c).Any() && !CompleteContractTargets(c).Any(paying.Contains)).Select(c => c.name).ToList();
            // A true autoAccept means the completion contract is never shown as an offer.
            List<string> unaccepted = budgeted.Where(c => c.autoAccept).Select(c => c.name).ToList();
            List<string> unpaid = budgeted.Where(c => c.rewardFunds <= 0f).Select(c => c.name).ToList();

            List<ContractType> charters = all.Where(c => c.name != null && c.name.StartsWith("AXE_Begin_")).ToList();
            List<string> noValueNote = charters.Where(c => string.IsNullOrEmpty(c.notes)).Select(c => c.name).ToList();

            // All type names, used to resolve dependency targets in the loop below.
            HashSet<string> ids = new HashSet<string>(all.Select(c => c.name));

            // Every CompleteContract requirement must name a contract type that actually exists.
            List<string> dangling = new List<string>();
            foreach (ContractType ct in budgeted)
            {
                foreach (string target in CompleteContractTargets(ct))
                {
                    if (!ids.Contains(target)) { dangling.Add(ct.name + "->" + target); }
                }
            }

            // A completion contract must conclude exactly the program that gates it.
            List<string> unclosed = new List<string>();
            // Each completion contract needs exactly one gating program and must conclude that
            // same one; no gate, several gates, or a different or missing concluded program all
            // land here, printed as ? or none.
            foreach (ContractType ct in budgeted)
            {
                string gates = ProgramGate(ct);
                string closes = ConcludedProgram(ct);
                if (gates == null || closes != gates)
                {
                    unclosed.Add(ct.name + "(gates=" + (gates ?? "?") + ",closes=" + (closes ?? "none") + ")");
                }
            }

            List<string> penalising = new List<string>();
            // Scans every type, not only completion ones; a type is added once per qualifying
            // gate, so it can be listed twice.
            foreach (ContractType ct in all)
            {
                IEnumerable<ContractRequirement> reqs;
                // Types whose requirement lookup throws are skipped instead of stopping the
                // report.
                try { reqs = ct.Requirements; } catch { continue; }
                if (reqs == null) { continue; }

                foreach (ContractRequirement req in reqs)
                {
                    ProgramActiveRequirement gate = req as ProgramActiveRequirement;
                    if (gate != null && gate.ChecksOnActiveContract) { penalising.Add(ct.name); }
                }
            }

            StringBuilder sb = new StringBuilder();
            // Header with counts and reward sums, e.g. "completion=12/18,000,000"; N0 uses the
            // current culture's group separator.
            sb.Append("contracts: types=").Append(all.Count)
              .Append(" completion=").Append(budgeted.Count).Append('/').Append(completionFunds.ToString("N0"))
              .Append(" seedPaid=").Append(paidNow.Count).Append('/').Append(seedFunds.ToString("N0"))
              .Append(" total=").Append(total.ToString("N0"));
            // The checks below are independent; each appends either its OK tag or its offenders.
            if (paidNow.Count == 0) { sb.Append(" | SEED FUNDS PATCHES DID NOT APPLY (0 paying seed contracts)"); }
            if (budgeted.Count == 0) { sb.Append(" | NO COMPLETION CONTRACTS LOADED"); }
            sb.Append(paysLate.Count == 0 ? " | staging OK" : " | PAYS ONLY AT THE END (no paying objective): " + Join(paysLate));

            // Relative drift: a total of 28,000,000 gives 4,000,000 / 24,000,000 ≈ 0.167, over
            // 0.15, printed as "BUDGET DRIFT 16.7%".
            double drift = Math.Abs(total - ExpectedChannel1) / ExpectedChannel1;
            sb.Append(drift <= BudgetTolerance ? " | budget OK" : " | BUDGET DRIFT " + (drift * 100).ToString("0.#") + "% vs " + ExpectedChannel1.ToString("N0"));
            sb.Append(unaccepted.Count == 0 ? " | visible-offer OK" : " | AUTO-ACCEPTED (invisible): " + Join(unaccepted));
            sb.Append(unpaid.Count == 0 ? " | rewards OK" : " | ZERO-REWARD: " + Join(unpaid));
            // Three outcomes: no charters at all, every charter has notes (count shown), or the
            // list of charters without notes.
            sb.Append(charters.Count == 0 ? " | NO CHARTERS LOADED" : noValueNote.Count == 0 ? " | charter-value OK (" + charters.Count + ")" : " | CHARTER HAS NO VALUE NOTE: " + Join(noValueNote));
            sb.Append(dangling.Count == 0 ? " | deps OK" : " | DANGLING CompleteContract: " + Join(dangling));
            sb.Append(unclosed.Count == 0 ? " | closure OK" : " | DOES NOT CLOSE ITS PROGRAM: " + Join(unclosed));
            sb.Append(penalising.Count == 0 ? " | no-penalty OK" : " | WOULD FAIL IN-FLIGHT CONTRACTS ON CONCLUSION: " + Join(penalising));

            return sb.ToString();
        }

        // ------------------------------------------------------------------ program gating

        /// <summary>
        /// The single program that gates this contract, or null when it has none or more than one.
        /// </summary>
        private static string ProgramGate(ContractType ct)
        {
            IEnumerable<ContractRequirement> reqs;
            try { reqs = ct.Requirements; } catch { return null; }
            if (reqs == null) { return null; }

            // A gate naming zero or several programs, or a second gate, makes the result null at
            // once; a type with no gate also ends as null, which the closure check prints as
            // gates=?.
            string found = null;
            foreach (ContractRequirement req in reqs)
            {
                ProgramActiveRequirement gate = req as ProgramActiveRequirement;
                if (gate == null) { continue; }
                if (gate.Programs == null || gate.Programs.Count != 1) { return null; }
                if (found != null) { return null; }      // two gates stacked is also unmodelled
                found = gate.Programs[0];
            }
            return found;
        }

        /// <summary>The single program a contract's conclusion releases, or null.</summary>
        private static string ConcludedProgram(ContractType ct)
        {
            IEnumerable<BehaviourFactory> behaviours;
            try { behaviours = ct.BehaviourFactories; } catch { return null; }
            if (behaviours == null) { return null; }

            // The first conclude-program behaviour with a non-empty program wins; later ones are
            // ignored.
            foreach (BehaviourFactory f in behaviours)
            {
                ConcludeProgramFactory conclude = f as ConcludeProgramFactory;
                if (conclude != null && !string.IsNullOrEmpty(conclude.Program)) { return conclude.Program; }
            }
            return null;
        }

        /// <summary>
        /// The contract types a contract's CompleteContractRequirements name, read through Traverse
        /// from the requirement's non-public ccType field.
        /// </summary>
        private static IEnumerable<string> CompleteContractTargets(ContractType ct)
        {
            // Lazily evaluated: nothing is read until enumerated, and each enumeration reads
            // Requirements again.
            IEnumerable<ContractRequirement> reqs;
            try { reqs = ct.Requirements; } catch { yield break; }
            if (reqs == null) { yield break; }

            foreach (ContractRequirement req in reqs)
            {
                if (!(req is CompleteContractRequirement)) { continue; }
                string target = null;
                // A failed or empty field read drops that requirement from the result instead of
                // listing it.
                try { target = Traverse.Create(req).Field("ccType").GetValue<string>(); } catch { }
                if (!string.IsNullOrEmpty(target)) { yield return target; }
            }
        }

        // ------------------------------------------------------------------ strategies

        private static string StrategyReport()
        {
            StrategySystem sys = StrategySystem.Instance;
            if (sys == null || sys.Strategies == null) { return "strategies: SYSTEM NOT READY"; }

            // Found by config name; the first match is used.
            Strategy fund = sys.Strategies.FirstOrDefault(s => s != null && s.Config != null && s.Config.Name == "FundraisingCampaignCfg");
            if (fund == null) { return "strategies: FundraisingCampaignCfg NOT FOUND"; }

            float reqMin = fund.Config.RequiredReputationMin;
            float reqMax = fund.Config.RequiredReputationMax;

            StringBuilder sb = new StringBuilder();
            sb.Append("strategies: fundraising reqRep=[").Append(reqMin.ToString("0.#")).Append(", ").Append(reqMax.ToString("0.#")).Append(']');
            // Both bounds must match the stock values for the requirement to count as unpatched.
            bool stockRequirement = Mathf.Approximately(reqMin, StockRequiredRepMin) && Mathf.Approximately(reqMax, StockRequiredRepMax);
            sb.Append(stockRequirement ? " (stock, unpatched OK)" : " | NOT STOCK -500/750 — something is patching it again");

            // The commit range is sampled evenly over [0, 1].
            float[] commits = new float[ExpectedCommitRange.Length];
            for (int i = 0; i < commits.Length; i++)
            {
                // With three samples t runs 0, 0.5, 1; a single sample uses 0 so there is no
                // division by zero.
                float t = commits.Length > 1 ? (float)i / (commits.Length - 1) : 0f;
                // A throw records NaN, which Mathf.Approximately never matches, so the range is
                // then reported as not AXE's.
                try { commits[i] = GameVariables.Instance.GetStrategyCommitRange(t); }
                catch { commits[i] = float.NaN; }
            }
            sb.Append(" commitRange=[").Append(string.Join("/", commits.Select(v => v.ToString("0.##")).ToArray())).Append(']');
            bool commitsOk = true;
            for (int i = 0; i < commits.Length; i++)
            {
                if (!Mathf.Approximately(commits[i], ExpectedCommitRange[i])) { commitsOk = false; }
            }
            sb.Append(commitsOk ? " (AXE's, OK)" : " | NOT AXE'S 0.5/0.75/1 — @ADMINISTRATION did not apply (CustomBarnKit falls back silently)");

            // The reputation needed at each sampled commit.
            sb.Append(" needAt=").Append(string.Join("/", commits.Select(t => Mathf.Lerp(reqMin, reqMax, t).ToString("0")).ToArray()));

            // Worked example with stock bounds and commits 0.5/0.75/1: needAt prints 125, about
            // 438 and 750, and the top level needs 750, which passes because the limit is
            // inclusive.
            float l3Commit = Mathf.Lerp(reqMin, reqMax, commits[commits.Length - 1]);
            sb.Append(l3Commit <= StockRequiredRepMax ? " | L3 reachable OK" : " | L3 NEEDS " + l3Commit.ToString("0") + " rep — the lerp is being widened again");

            sb.Append(" | ").Append(RateReport(fund));

            sb.Append(" | ").Append(RepCurveReport());
            return sb.ToString();
        }

        private static string RepCurveReport()
        {
            GameVariables gv = GameVariables.Instance;
            if (gv == null) { return "repcurve: GAMEVARIABLES NOT READY"; }

            if (gv.reputationAddition == null || gv.reputationSubtraction == null) { return "repcurve: CURVES NULL"; }

            // Largest deviation from 1 over both curves; only a strictly larger value moves
            // worstT, so ties keep the earlier sample and worstT stays empty when every sample is
            // exactly 1.
            float worst = 0f;
            string worstT = "";
            foreach (float t in RepCurveSamples)
            {
                float add = gv.reputationAddition.Evaluate(t);
                float sub = gv.reputationSubtraction.Evaluate(t);
                // The worse of the two curves at this t, e.g. add 1.2 and sub 0.9 give 0.2.
                float off = Mathf.Max(Mathf.Abs(add - 1f), Mathf.Abs(sub - 1f));
                if (off > worst) { worst = off; worstT = t.ToString("0.##"); }
            }

            if (worst > RepCurveTolerance)
            {
                // The add and sub values shown are taken at t = 0.5, not at worstT.
                return "repcurve: NOT LINEAR — off by " + worst.ToString("0.###") + " at t=" + worstT
                    + " (add=" + gv.reputationAddition.Evaluate(0.5f).ToString("0.###")
                    + " sub=" + gv.reputationSubtraction.Evaluate(0.5f).ToString("0.###")
                    + ") — AxeReputationScale did not apply or was overwritten";
            }
            return "repcurve: linear OK";
        }

        private static string RateReport(Strategy fund)
        {
            if (fund.Effects == null) { return "rate: NO EFFECTS"; }

            // Only the first CurrencyConverter effect is reported; other effect types are passed
            // over.
            foreach (StrategyEffect effect in fund.Effects)
            {
                CurrencyConverter cc = effect as CurrencyConverter;
                if (cc != null)
                {
                    float min, max, share;
                    try
                    {
                        // minRate, maxRate and minShare are read by name through Traverse; any
                        // exception ends the rate report with its message.
                        Traverse fields = Traverse.Create(cc);
                        min = fields.Field("minRate").GetValue<float>();
                        max = fields.Field("maxRate").GetValue<float>();
                        share = fields.Field("minShare").GetValue<float>();
                    }
                    catch (Exception ex) { return "rate: UNREADABLE (" + ex.Message + ")"; }

                    // Rate and share are judged separately, so a correct rate still shows OK
                    // beside a wrong share.
                    bool ok = Mathf.Approximately(min, ExpectedFundraisingMinRate) && Mathf.Approximately(max, ExpectedFundraisingMaxRate);
                    bool shareOk = Mathf.Approximately(share, ExpectedFundraisingMinShare);
                    return "rate=" + min.ToString("0.#") + "-" + max.ToString("0.#") + (ok ? " OK" : " | EXPECTED " + ExpectedFundraisingMinRate.ToString() + "-" + ExpectedFundraisingMaxRate.ToString() + " (AxeStrategies.cfg did not apply)")
                        + " minShare=" + share.ToString("0.##") + (shareOk ? " OK" : " | EXPECTED " + ExpectedFundraisingMinShare.ToString());
                }
            }
            return "rate: NO CurrencyConverter EFFECT";
        }

        private static string Join(List<string> items)
        {
            // Caps the list at six names: eight offenders print the first six followed by " (+2
            // more)".
            if (items.Count <= 6) { return string.Join(", ", items.ToArray()); }
            return string.Join(", ", items.Take(6).ToArray()) + " (+" + (items.Count - 6) + " more)";
        }
    }
}
