/*
 * Contract behaviour that tells the program handler to conclude a named program when its contract
 * completes. The factory reads the program name from the contract's config node and gives it to
 * each behaviour it generates. The behaviour saves the name with the contract and reads it back on
 * load, so the conclusion still fires after a game reload.
 */
using Contracts;
using ContractConfigurator;
using UnityEngine;

namespace RPAxe.Contracts
{
    public class ConcludeProgramFactory : BehaviourFactory
    {
        protected string program;
        public string Program => program;

        public override bool Load(ConfigNode configNode)
        {
            // The non-short-circuiting & runs every parse, so each one reports its own error even
            // when an earlier one fails.
            return base.Load(configNode) &
                ConfigNodeUtil.ParseValue<string>(configNode, "program", x => program = x, this);
        }

        public override ContractBehaviour Generate(ConfiguredContract contract)
        {
            return new ConcludeProgram(program);
        }
    }

    public class ConcludeProgram : ContractBehaviour
    {
        private string _program;

        /// <summary>
        /// Leaves the name unset until OnLoad fills it in.
        /// </summary>
        public ConcludeProgram()
        {
        }

        public ConcludeProgram(string program)
        {
            _program = program;
        }

        protected override void OnCompleted()
        {
            base.OnCompleted();
            // When no handler instance exists, the null-conditional skips the call.
            AxeProgramHandler.Instance?.Conclude(_program);
        }

        protected override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            node.TryGetValue("program", ref _program);
        }

        protected override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // A null name is written as an empty string.
            node.AddValue("program", _program ?? "");
        }
    }
}
