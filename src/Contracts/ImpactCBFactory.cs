/*
 * Reads a minimum surface speed (default 0, must not be negative) and a target body, then builds
 * an ImpactCB parameter from them and the title.
 */
using Contracts;
using ContractConfigurator;
using ContractConfigurator.Parameters;
using UnityEngine;

namespace RPAxe.Contracts
{
    public class ImpactCBFactory : ParameterFactory
    {
        protected double minSrfVel;

        public override bool Load(ConfigNode configNode)
        {
            return base.Load(configNode) &
                ConfigNodeUtil.ParseValue<double>(configNode, "minSrfVel", x => minSrfVel = x, this, 0, x => Validation.GE(x, 0.0)) &
                ConfigNodeUtil.ParseValue<CelestialBody>(configNode, "targetBody", x => _targetBody = x, this, null);
        }

        public override ContractParameter Generate(Contract contract)
        {
            return new ImpactCB(title, minSrfVel, _targetBody);
        }
    }
}
