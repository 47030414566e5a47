/*
 * Reads an experiment name from the config node and creates an RP1HasExperiment parameter from
 * that name and the factory's title.
 */
using Contracts;
using ContractConfigurator;
using ContractConfigurator.Parameters;

namespace RPAxe.Contracts
{
    public class RP1HasExperimentFactory : ParameterFactory
    {
        protected string experiment;

        public override bool Load(ConfigNode configNode)
        {
            // The & operator lets the base load and this parse each report their own errors.
            return base.Load(configNode) & ConfigNodeUtil.ParseValue<string>(configNode, "experiment", x => experiment = x, this);
        }

        public override ContractParameter Generate(Contract contract)
        {
            return new RP1HasExperiment(experiment, title);
        }
    }
}
