/*
 * Contract requirement: the contract type is offered only while every listed program (one
 * "program" value each) is active in AxeProgramHandler. With checkOnActiveContract (default true)
 * an accepted contract keeps being checked against it.
 */
using System.Collections.Generic;
using System.Linq;
using ContractConfigurator;

namespace RPAxe.Contracts
{
    public class ProgramActiveRequirement : ContractRequirement
    {
        public List<string> Programs = new List<string>();

        public bool ChecksOnActiveContract => checkOnActiveContract;

        public override bool LoadFromConfig(ConfigNode configNode)
        {
            Programs = configNode.GetValues("program").ToList();
            return base.LoadFromConfig(configNode);
        }

        public override bool RequirementMet(ConfiguredContract contract) =>
            AxeProgramHandler.Instance != null && AxeProgramHandler.Instance.AllActive(Programs);
    }
}
