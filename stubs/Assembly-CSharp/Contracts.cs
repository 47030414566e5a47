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

        /// <summary>
        /// Only Root is copied onto the child, so Parent stays unset for nested parameters. In the
        /// game the parent parameter becomes the child's Parent.
        /// </summary>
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

        public State ContractState { get; private set; } = State.Generated;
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

        /// <summary>The contract's class, state, own values and PARAM nodes.</summary>
        public void Save(ConfigNode node)
        {
            node.AddValue("type", GetType().Name);
            node.AddValue("state", ContractState);
            OnSave(node);
            foreach (ContractParameter p in parameters)
                p.Save(node.AddNode("PARAM"));
        }

        public void Load(ConfigNode node)
        {
            ContractState = (State)Enum.Parse(typeof(State), node.GetValue("state"));
            OnLoad(node);
            foreach (ConfigNode n in node.GetNodes("PARAM"))
                AddParameter(AssemblyLoader.Create<ContractParameter>(n.GetValue("name"))).Load(n);
        }

        public virtual string Title => GetType().Name;

        protected virtual void OnOffered() { }
        protected virtual void OnAccepted() { }
        protected virtual void OnDeclined() { }
        protected virtual void OnCancelled() { }
        protected virtual void OnWithdrawn() { }
        protected virtual void OnFailed() { }
        protected virtual void OnCompleted() { }
        protected virtual void OnFinished() { }
        protected virtual void OnSave(ConfigNode node) { }
        protected virtual void OnLoad(ConfigNode node) { }

        /// <summary>A generated contract goes on offer in Mission Control.</summary>
        public void Offer()
        {
            ContractState = State.Offered;
            ContractSystem.Instance?.Contracts.Add(this);
            OnOffered();
        }

        /// <summary>
        /// No funds advance is paid here. In the game, accepting a contract pays its advance.
        /// </summary>
        public bool Accept()
        {
            if (ContractState != State.Offered && ContractState != State.Generated)
                return false;
            if (ContractState == State.Generated)
                ContractSystem.Instance?.Contracts.Add(this);
            ContractState = State.Active;
            Debug.Log("Contract accepted: " + Title);
            OnAccepted();
            return true;
        }

        public void Decline() { if (End(State.Offered, State.Declined)) OnDeclined(); }
        public void Withdraw() { if (End(State.Offered, State.Withdrawn)) OnWithdrawn(); }
        public void Cancel() { if (End(State.Active, State.Cancelled)) { OnCancelled(); OnFinished(); } }
        public void Fail() { if (End(State.Active, State.Failed)) { OnFailed(); OnFinished(); } }

        /// <summary>An offered contract leaves the list; an active one ends among the finished contracts.</summary>
        private bool End(State from, State to)
        {
            if (ContractState != from)
                return false;
            ContractState = to;
            Debug.Log("Contract " + to.ToString().ToLowerInvariant() + ": " + Title);
            ContractSystem.Instance?.Contracts.Remove(this);
            if (from == State.Active)
                ContractSystem.Instance?.ContractsFinished.Add(this);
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
                Fail();
            else if (parameters.All(p => p.State == ParameterState.Complete) && End(State.Active, State.Completed))
            {
                OnCompleted();
                OnFinished();
            }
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

        /// <summary>The offered and active contracts (CONTRACT) and the finished ones (CONTRACT_FINISHED).</summary>
        public override void OnLoad(ConfigNode node)
        {
            foreach (ConfigNode n in node.GetNodes())
            {
                try
                {
                    var c = AssemblyLoader.Create<Contract>(n.GetValue("type"));
                    c.Load(n);
                    (n.name == "CONTRACT_FINISHED" ? ContractsFinished : Contracts).Add(c);
                }
                catch (ArgumentException e) { Debug.LogError("Contract not loaded: " + e.Message); }
            }
            loaded = true;
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (Contract c in Contracts)
                c.Save(node.AddNode("CONTRACT"));
            foreach (Contract c in ContractsFinished)
                c.Save(node.AddNode("CONTRACT_FINISHED"));
        }

        private void Update()
        {
            foreach (Contract c in Contracts.ToList())
                c.Update();
        }
    }
}
