/*
 * Creates an AxeInstantComplete parameter with the parameter's title for each generated contract.
 */
using Contracts;
using ContractConfigurator;

namespace RPAxe.Contracts
{
    public class AxeInstantCompleteFactory : ParameterFactory
    {
        public override ContractParameter Generate(Contract contract)
        {
            return new AxeInstantComplete(title);
        }
    }
}
