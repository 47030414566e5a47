/*
 * A Contract Configurator factory reads a program name from config and creates an ActivateProgram
 * behaviour. Once the contract is accepted, that behaviour asks the program handler to activate
 * the named program. The name is written with the contract's saved state and read back on load.
 */
namespace RPAxe.Contracts
{
    using ContractConfigurator;

    public class ActivateProgramFactory : BehaviourFactory
    {
        protected string program;

        public override bool Load(ConfigNode configNode)
        {
            // The non-short-circuit & still parses "program" when the base load fails; the result
            // is true only if both succeed.
            return base.Load(configNode) &
                ConfigNodeUtil.ParseValue<string>(configNode, "program",
                    x => program = x,
                    this);
        }

        public override ContractBehaviour Generate(ConfiguredContract contract)
        {
            return new ActivateProgram(program);
        }
    }

    /// <summary>
    /// Activates an AXE program the moment the contract is accepted.
    /// </summary>
    public class ActivateProgram : ContractConfigurator.ContractBehaviour
    {
        private string _program;

        /// <summary>
        /// Leaves the program name null until OnLoad fills it from the saved node.
        /// </summary>
        public ActivateProgram() { }
        public ActivateProgram(string program) { _program = program; }

        protected override void OnAccepted()
        {
            base.OnAccepted();
            // Does nothing when no program handler instance exists.
            AxeProgramHandler.Instance?.Activate(_program);
        }

        protected override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            node.TryGetValue("program", ref _program);
        }

        protected override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // A null name is saved as an empty string.
            node.AddValue("program", _program ?? "");
        }
    }
}
