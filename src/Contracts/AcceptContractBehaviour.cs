/*
 * Contract behaviour: when its contract reaches the given event (offered, accepted, declined,
 * cancelled, withdrawn, failed, completed, or finished: completed, failed or cancelled), a new
 * contract of the named contract type is made and accepted.
 */
using System.Linq;
using ContractConfigurator;
using UnityEngine;

namespace RPAxe.Contracts
{
    /// <summary>
    /// Each instance stores one contract type name and one trigger event. Both are written by
    /// OnSave and read by OnLoad, so the trigger survives a save and reload.
    /// </summary>
    public class AcceptContractBehaviour : ContractBehaviour
    {
        private string _ccType;
        private ContractEventType _eventType;

        /// <summary>
        /// Used when the behaviour is loaded from a save; the fields are then filled by OnLoad.
        /// </summary>
        public AcceptContractBehaviour() { }

        public AcceptContractBehaviour(string ccType, ContractEventType eventType)
        {
            _ccType = ccType;
            _eventType = eventType;
        }

        /// <summary>
        /// Every contract event hook forwards its own event to On. Only the hook matching
        /// _eventType goes on to create a contract.
        /// </summary>
        protected override void OnOffered() => On(ContractEventType.Offered);
        protected override void OnAccepted() => On(ContractEventType.Accepted);
        protected override void OnDeclined() => On(ContractEventType.Declined);
        protected override void OnCancelled() => On(ContractEventType.Cancelled);
        protected override void OnWithdrawn() => On(ContractEventType.Withdrawn);
        protected override void OnFailed() => On(ContractEventType.Failed);
        protected override void OnCompleted() => On(ContractEventType.Completed);
        protected override void OnFinished() => On(ContractEventType.Finished);

        private void On(ContractEventType e)
        {
            if (e != _eventType) return;
            // The name match is exact and case-sensitive, and the first match wins. If no type
            // matches, an error is logged and no contract is made.
            ContractType type = ContractType.AllContractTypes.FirstOrDefault(t => t.name == _ccType);
            if (type == null)
            {
                Debug.LogError("[AXE] AcceptContract: no contract type " + _ccType);
                return;
            }
            // Each matching event builds and accepts one new contract of the type.
            new ConfiguredContract(type).Accept();
        }

        protected override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            _ccType = node.GetValue("contractType");
            // When eventType is missing from the node, the trigger falls back to Completed.
            ConfigNodeUtil.ParseValue<ContractEventType>(node, "eventType", x => _eventType = x, null, ContractEventType.Completed);
        }

        protected override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            node.AddValue("contractType", _ccType);
            node.AddValue("eventType", _eventType);
        }
    }
}
