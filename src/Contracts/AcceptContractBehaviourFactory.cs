/*
 * Reads a contract type and an event type from a Contract Configurator behaviour node and
 * generates an AcceptContractBehaviour carrying both for each contract.
 */
namespace RPAxe.Contracts

{
    using Contracts;
    using ContractConfigurator;

    public class AcceptContractBehaviourFactory : BehaviourFactory
    {
        protected string ccType;
        protected ContractEventType eventType;

        public override bool Load(ConfigNode configNode)
        {
            // The non-short-circuit & runs every ParseValue, so every field is parsed even after
            // an earlier one fails; Load returns true only if all succeed.
            return base.Load(configNode) &
                ConfigNodeUtil.ParseValue<string>(configNode, "contractType",
                    x => ccType = x,
                    this) &
                ConfigNodeUtil.ParseValue<ContractEventType>(configNode, "eventType",
                    x => eventType = x,
                    this);
        }

        public override ContractBehaviour Generate(ConfiguredContract contract)
        {
            return new AcceptContractBehaviour(ccType, eventType);
        }
    }
}
