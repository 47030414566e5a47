/*
 * Creates an AxeAlwaysComplete parameter with the parameter's title for each generated contract.
 */
using Contracts;
using ContractConfigurator;

namespace RPAxe.Contracts
{
    public class AxeAlwaysCompleteFactory : ParameterFactory
    {
        public override ContractParameter Generate(Contract contract)
        {
            return new AxeAlwaysComplete(title);
        }
    }
}
