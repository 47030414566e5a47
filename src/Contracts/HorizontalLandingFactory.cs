/*
 * Reads a descent angle (default 2.0, must be positive), an optional surface speed cap and an
 * update interval (default 0.5, must be positive). It then builds a HorizontalLanding parameter
 * from these values and the title.
 */
using Contracts;
using ContractConfigurator;
using ContractConfigurator.Parameters;
using UnityEngine;

namespace RPAxe.Contracts
{
    public class HorizontalLandingFactory : ParameterFactory
    {
        protected double descentAngle;
        /// <summary>
        /// This is nullable, so a missing maxSrfVel stays null and is distinct from any numeric
        /// cap.
        /// </summary>
        protected double? maxSrfVel;
        protected float updateFrequency;

        public override bool Load(ConfigNode configNode)
        {
            return base.Load(configNode) &
                ConfigNodeUtil.ParseValue<double>(configNode, "descentAngle", x => descentAngle = x, this, 2.0, x => Validation.GT(x, 0.0)) &
                ConfigNodeUtil.ParseValue<double?>(configNode, "maxSrfVel", x => maxSrfVel = x, this, null) &
                ConfigNodeUtil.ParseValue<float>(configNode, "updateFrequency", x => updateFrequency = x, this, 0.5f, x => Validation.GT(x, 0.0f));
        }

        public override ContractParameter Generate(Contract contract)
        {
            return new HorizontalLanding(title, descentAngle, maxSrfVel, updateFrequency);
        }
    }
}
