// Stand-in for the game's contracts: a contract with a tree of parameters; a parameter completes
// or fails, and a contract whose parameters are all complete is completed. The contract system
// keeps the active and finished contracts. Called members only.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Contracts
{
    public enum ParameterState { Incomplete, Complete, Failed }

    public class ContractParameter
    {
        public string title;
        public ParameterState State { get; private set; }
        public Contract Root { get; internal set; }
        public IContractParameterHost Parent { get; internal set; }
        protected readonly List<ContractParameter> children = new List<ContractParameter>();

        public int ParameterCount => children.Count;
        public ContractParameter GetParameter(int index) => children[index];
        public IEnumerable<ContractParameter> AllParameters => children;

        public ContractParameter AddParameter(ContractParameter p)
        {
            p.Root = Root;
            children.Add(p);
            return p;
        }

        public string Title => string.IsNullOrEmpty(title) ? GetTitle() : title;

        protected virtual string GetTitle() => title;
        protected virtual void OnUpdate() { }
        protected virtual void OnSave(ConfigNode node) { }
        protected virtual void OnLoad(ConfigNode node) { }
        protected virtual void OnRegister() { }
        protected virtual void OnUnregister() { }

        public void Update()
        {
            OnUpdate();
            foreach (ContractParameter c in children.ToList())
                c.Update();
        }

        public void Save(ConfigNode node)
        {
            node.AddValue("name", GetType().Name);
            node.AddValue("state", State);
            OnSave(node);
        }

        public void Load(ConfigNode node)
        {
            if (node.HasValue("state"))
                State = (ParameterState)Enum.Parse(typeof(ParameterState), node.GetValue("state"));
            OnLoad(node);
        }

        protected void SetComplete()
        {
            if (State == ParameterState.Complete)
                return;
            State = ParameterState.Complete;
            Debug.Log("Contract parameter complete: " + Title);
            Root?.ParameterChanged();
        }

        protected void SetIncomplete() => State = ParameterState.Incomplete;

        protected void SetFailed()
        {
            State = ParameterState.Failed;
            Root?.ParameterChanged();
        }
    }

    public interface IContractParameterHost { }

    public class Contract : IContractParameterHost
    {
        public enum State { Generated, Offered, Active, Completed, Failed, Cancelled, Declined, Withdrawn }

        public State ContractState { get; private set; } = State.Offered;
        protected readonly List<ContractParameter> parameters = new List<ContractParameter>();

        public int ParameterCount => parameters.Count;
        public ContractParameter GetParameter(int index) => parameters[index];
        public IEnumerable<ContractParameter> AllParameters => parameters;

        public ContractParameter AddParameter(ContractParameter p)
        {
            p.Root = this;
            p.Parent = this;
            parameters.Add(p);
            return p;
        }

        public virtual string Title => GetType().Name;

        protected virtual void OnAccepted() { }
        protected virtual void OnCompleted() { }
        protected virtual void OnSave(ConfigNode node) { }
        protected virtual void OnLoad(ConfigNode node) { }

        public bool Accept()
        {
            if (ContractState != State.Offered)
                return false;
            ContractState = State.Active;
            ContractSystem.Instance?.Contracts.Add(this);
            Debug.Log("Contract accepted: " + Title);
            OnAccepted();
            return true;
        }

        public void Update()
        {
            if (ContractState != State.Active)
                return;
            foreach (ContractParameter p in parameters.ToList())
                p.Update();
        }

        internal void ParameterChanged()
        {
            if (ContractState != State.Active)
                return;
            if (parameters.Any(p => p.State == ParameterState.Failed))
                ContractState = State.Failed;
            else if (parameters.All(p => p.State == ParameterState.Complete))
            {
                ContractState = State.Completed;
                Debug.Log("Contract completed: " + Title);
                OnCompleted();
            }
            else
                return;
            ContractSystem.Instance?.Contracts.Remove(this);
            ContractSystem.Instance?.ContractsFinished.Add(this);
        }
    }

    /// <summary>The career's contracts; a frame updates the active ones.</summary>
    [KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames,
        GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
    public class ContractSystem : ScenarioModule
    {
        public static ContractSystem Instance { get; private set; }
        public static bool loaded;
        public List<Contract> Contracts = new List<Contract>();
        public List<Contract> ContractsFinished = new List<Contract>();

        public override void OnAwake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) { Instance = null; loaded = false; }
        }

        public override void OnLoad(ConfigNode node) => loaded = true;

        private void Update()
        {
            foreach (Contract c in Contracts.ToList())
                c.Update();
        }
    }
}
