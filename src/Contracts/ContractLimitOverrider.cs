/*
 * Each time the space centre scene loads, this sets all three Contract Configurator tier limits to
 * the active-contract limit for the current Mission Control level, but only in career games.
 */
using UnityEngine;

namespace RPAxe.Contracts
{
    /// <summary>
    /// Overrides the contract tier count limits (trivial / significant /
    /// exceptional) to match the active contract slot limit of the Mission
    /// Control level in career games.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class ContractLimitOverrider : MonoBehaviour
    {
        private void Start()
        {
            // A missing game or any non-career mode returns early and leaves the limits as they
            // were.
            if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode != Game.Modes.CAREER)
                return;

            int limit = GameVariables.Instance.GetActiveContractsLimit(ScenarioUpgradeableFacilities.GetFacilityLevel(SpaceCenterFacility.MissionControl));

            ContractConfigurator.ContractConfiguratorParameters cfgParams =
                HighLogic.CurrentGame.Parameters.CustomParams<ContractConfigurator.ContractConfiguratorParameters>();

            // All three tiers get the same limit, so no single tier is capped below the building's
            // total slot count.
            cfgParams.trivialContractLimit = limit;
            cfgParams.significantContractLimit = limit;
            cfgParams.exceptionalContractLimit = limit;

            Debug.Log($"[AXE] Contract tier limits flattened to {limit}.");
        }
    }
}
