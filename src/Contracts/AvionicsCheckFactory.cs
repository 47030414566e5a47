/*
 * Reads an optional continuousControlRequired flag, false when absent, and creates an
 * AvionicsCheckParameter with the parameter's title and that flag for each generated contract.
 */
namespace RPAxe.Contracts
{
    using global::Contracts;
    using ContractConfigurator;

    public class AvionicsCheckFactory : ParameterFactory
    {
        protected bool continuousControlRequired;

        public override bool Load(ConfigNode configNode)
        {
            return base.Load(configNode) &
                ConfigNodeUtil.ParseValue<bool>(configNode, "continuousControlRequired",
                    x => continuousControlRequired = x,
                    this, false);
        }

        public override ContractParameter Generate(Contract contract)
        {
            return new AvionicsCheckParameter(title, continuousControlRequired);
        }
    }
}
