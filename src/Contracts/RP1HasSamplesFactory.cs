/*
 * Parses an experiment name and an update interval, which defaults to 2.5 and must be positive. It
 * then generates an RP1HasSamples parameter from the experiment name, the title and the interval.
 */
using Contracts;
using ContractConfigurator;
using ContractConfigurator.Parameters;
using KSP.UI.Screens;
using UnityEngine;

namespace RPAxe.Contracts
{
    public class RP1HasSamplesFactory : ParameterFactory
    {
        protected string experiment;
        protected float updateFrequency;

        public override bool Load(ConfigNode configNode)
        {
            // Because & does not short-circuit, all three results are evaluated even if one fails.
            return base.Load(configNode) &
                   ConfigNodeUtil.ParseValue<string>(configNode, "experiment", x => experiment = x, this) &
                   ConfigNodeUtil.ParseValue<float>(configNode, "updateFrequency", x => updateFrequency = x, this, 2.5f, x => Validation.GT(x, 0.0f));
        }

        public override ContractParameter Generate(Contract contract)
        {
            return new RP1HasSamples(experiment, title, updateFrequency);
        }
    }
}
