// Stand-in for the Contract Configurator plug-in: in the main menu it registers the expression
// functions and loads the CONTRACT_TYPE configs into contract types, whose factories (the class that
// a node's type names) load their fields and create the contract's parameters and behaviours.
// Called members only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Contracts;
using UnityEngine;

namespace ContractConfigurator
{
    public static class Validation
    {
        public static bool GT<T>(T value, T min) where T : IComparable<T> =>
            value.CompareTo(min) > 0 ? true : throw new ArgumentException("Must be greater than " + min);
        public static bool GE<T>(T value, T min) where T : IComparable<T> =>
            value.CompareTo(min) >= 0 ? true : throw new ArgumentException("Must be greater than or equal to " + min);
    }

    public static class ConfigNodeUtil
    {
        /// <summary>Parses a required value; false (and logged) when it is missing or invalid.</summary>
        public static bool ParseValue<T>(ConfigNode node, string key, Action<T> setter, IContractConfiguratorFactory obj)
        {
            if (!node.HasValue(key))
            {
                Debug.LogError("ContractConfigurator: " + obj + ": missing required value '" + key + "'.");
                return false;
            }
            return Parse(node, key, setter, obj, null);
        }

        /// <summary>Parses an optional value, or sets the default when it is missing.</summary>
        public static bool ParseValue<T>(ConfigNode node, string key, Action<T> setter, IContractConfiguratorFactory obj, T defaultValue, Func<T, bool> validation = null)
        {
            if (!node.HasValue(key))
            {
                setter(defaultValue);
                return true;
            }
            return Parse(node, key, setter, obj, validation);
        }

        public static T ParseValue<T>(ConfigNode node, string key, T defaultValue) =>
            node.HasValue(key) ? ParseSingle<T>(node.GetValue(key)) : defaultValue;

        private static bool Parse<T>(ConfigNode node, string key, Action<T> setter, IContractConfiguratorFactory obj, Func<T, bool> validation)
        {
            try
            {
                T value = ParseSingle<T>(node.GetValue(key));
                if (validation != null && !validation(value))
                    throw new ArgumentException("validation failed");
                setter(value);
                return true;
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidCastException)
            {
                Debug.LogError("ContractConfigurator: " + obj + ": invalid value for '" + key + "': " + e.Message);
                return false;
            }
        }

        /// <summary>A value, or the result of a call of a registered global function, e.g. "RP1CommsPayload()".</summary>
        private static T ParseSingle<T>(string s)
        {
            // This stub evaluates only a bare call of a registered global function such as
            // "Name()" and converts anything else as a literal, whereas Contract Configurator
            // parses and evaluates whole expressions in config values.
            Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (s.EndsWith("()") && ExpressionParser.Function.Global.TryGetValue(s.Substring(0, s.Length - 2).Trim(), out ExpressionParser.Function f))
                return (T)Convert.ChangeType(f.Invoke(), t, CultureInfo.InvariantCulture);
            if (t == typeof(CelestialBody))
                return (T)(object)(FlightGlobals.Bodies.FirstOrDefault(b => b.bodyName == s) ?? throw new ArgumentException("no body " + s));
            if (t.IsEnum)
                return (T)Enum.Parse(t, s);
            return (T)Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public interface IContractConfiguratorFactory { }

    public abstract class ParameterFactory : IContractConfiguratorFactory
    {
        protected string title;
        protected CelestialBody _targetBody;
        public string name;

        public virtual bool Load(ConfigNode configNode)
        {
            name = configNode.GetValue("name");
            title = configNode.GetValue("title");
            return true;
        }

        public abstract ContractParameter Generate(Contract contract);
        public override string ToString() => "PARAMETER " + name;
    }

    public abstract class BehaviourFactory : IContractConfiguratorFactory
    {
        public string name;

        public virtual bool Load(ConfigNode configNode)
        {
            name = configNode.GetValue("name");
            return true;
        }

        public abstract ContractBehaviour Generate(ConfiguredContract contract);
        public override string ToString() => "BEHAVIOUR " + name;
    }

    /// <summary>Something a contract does when it is offered, accepted, declined, cancelled, withdrawn, failed, completed or finished.</summary>
    public class ContractBehaviour
    {
        public ConfiguredContract contract;

        protected internal virtual void OnOffered() { }
        protected internal virtual void OnAccepted() { }
        protected internal virtual void OnDeclined() { }
        protected internal virtual void OnCancelled() { }
        protected internal virtual void OnWithdrawn() { }
        protected internal virtual void OnFailed() { }
        protected internal virtual void OnCompleted() { }
        protected internal virtual void OnFinished() { }
        protected virtual void OnLoad(ConfigNode node) { }
        protected virtual void OnSave(ConfigNode node) { }
        internal void Load(ConfigNode node) => OnLoad(node);

        internal void Save(ConfigNode node)
        {
            node.AddValue("name", GetType().Name);
            OnSave(node);
        }
    }

    /// <summary>A condition on offering a contract type.</summary>
    public abstract class ContractRequirement : IContractConfiguratorFactory
    {
        public string name;
        protected bool invertRequirement;
        protected internal bool checkOnActiveContract;
        protected readonly List<ContractRequirement> childNodes = new List<ContractRequirement>();
        public IEnumerable<ContractRequirement> ChildRequirements => childNodes;

        public virtual bool LoadFromConfig(ConfigNode configNode)
        {
            name = configNode.GetValue("name");
            bool ok = true;
            foreach (ConfigNode child in configNode.GetNodes("REQUIREMENT"))
                ok &= ContractTypeLoader.Make(child, "Requirement", childNodes, (ContractRequirement r) => r.LoadFromConfig(child));
            return ok & ConfigNodeUtil.ParseValue<bool>(configNode, "invertRequirement", x => invertRequirement = x, this, false)
                & ConfigNodeUtil.ParseValue<bool>(configNode, "checkOnActiveContract", x => checkOnActiveContract = x, this, true);
        }

        public abstract bool RequirementMet(ConfiguredContract contract);
        public bool CheckRequirement(ConfiguredContract contract) => RequirementMet(contract) != invertRequirement;
        public override string ToString() => "REQUIREMENT " + name;
    }

    /// <summary>Met once a contract of the named type has been completed.</summary>
    public class CompleteContractRequirement : ContractRequirement
    {
        protected string ccType;

        public override bool LoadFromConfig(ConfigNode configNode) =>
            base.LoadFromConfig(configNode) & ConfigNodeUtil.ParseValue<string>(configNode, "contractType", x => ccType = x, this);

        public override bool RequirementMet(ConfiguredContract contract) =>
            ContractSystem.Instance != null && ContractSystem.Instance.ContractsFinished.Any(c => c is ConfiguredContract cc && cc.contractType.name == ccType && c.ContractState == Contract.State.Completed);
    }

    /// <summary>The plug-in's start in the main menu: expression functions, then the contract types of the loaded configs.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class ContractTypeLoader : MonoBehaviour
    {
        private void Awake()
        {
            foreach (Type t in AssemblyLoader.Classes(typeof(ExpressionParser.IExpressionParserRegistrer)))
                ((ExpressionParser.IExpressionParserRegistrer)Activator.CreateInstance(t)).RegisterExpressionParsers();
            ContractType.AllContractTypes.Clear();
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("CONTRACT_TYPE"))
            {
                var type = new ContractType { name = node.GetValue("name"), title = node.GetValue("title"), notes = node.GetValue("notes") };
                bool ok = ConfigNodeUtil.ParseValue<bool>(node, "autoAccept", x => type.autoAccept = x, null, false)
                    & ConfigNodeUtil.ParseValue<float>(node, "rewardFunds", x => type.rewardFunds = x, null, 0f)
                    & ConfigNodeUtil.ParseValue<float>(node, "rewardReputation", x => type.rewardReputation = x, null, 0f)
                    & ConfigNodeUtil.ParseValue<int>(node, "maxCompletions", x => type.maxCompletions = x, null, 0);
                foreach (ConfigNode p in node.GetNodes("PARAMETER"))
                    ok &= Make(p, "Factory", type.ParamFactories, (ParameterFactory f) => f.Load(p));
                foreach (ConfigNode b in node.GetNodes("BEHAVIOUR"))
                    ok &= Make(b, "Factory", type.BehaviourFactories, (BehaviourFactory f) => f.Load(b));
                foreach (ConfigNode r in node.GetNodes("REQUIREMENT"))
                    ok &= Make(r, "Requirement", type.Requirements, (ContractRequirement q) => q.LoadFromConfig(r));
                if (ok)
                    ContractType.AllContractTypes.Add(type);
                else
                    Debug.LogError("ContractConfigurator: CONTRACT_TYPE " + type.name + " not loaded.");
            }
            Debug.Log("ContractConfigurator: " + ContractType.AllContractTypes.Count + " contract type(s) loaded.");
        }

        /// <summary>The class that the node's type names (type X: class X + suffix, or X), loaded from the node.</summary>
        internal static bool Make<T>(ConfigNode node, string suffix, List<T> into, Func<T, bool> load) where T : class
        {
            string name = node.GetValue("type");
            Type t = AssemblyLoader.GetClassByName(typeof(T), name + suffix) ?? AssemblyLoader.GetClassByName(typeof(T), name);
            if (t == null)
            {
                Debug.LogError("ContractConfigurator: no " + typeof(T).Name + " of type '" + name + "'.");
                return false;
            }
            var made = (T)Activator.CreateInstance(t);
            into.Add(made);
            return load(made);
        }
    }

    public class ContractType
    {
        public static readonly List<ContractType> AllContractTypes = new List<ContractType>();
        /// <summary>The types that loaded (a type that fails to load is not kept), whether Mission Control shows them or not.</summary>
        public static IEnumerable<ContractType> AllValidContractTypes => AllContractTypes;

        public string name;
        public string title;
        public string notes;
        public bool enabled { get; set; } = true;
        public bool autoAccept;
        public float rewardFunds, rewardReputation;
        public int maxCompletions;
        /// <summary>How many contracts of this type were completed.</summary>
        public int ActualCompletions() => ContractSystem.Instance == null ? 0
            : ContractSystem.Instance.ContractsFinished.Count(c => c is ConfiguredContract cc && cc.contractType == this && c.ContractState == Contract.State.Completed);
        public readonly List<ParameterFactory> ParamFactories = new List<ParameterFactory>();
        public readonly List<BehaviourFactory> BehaviourFactories = new List<BehaviourFactory>();
        public readonly List<ContractRequirement> Requirements = new List<ContractRequirement>();
    }

    /// <summary>A contract made from a contract type: its parameters and behaviours come from the type's factories.</summary>
    public class ConfiguredContract : Contract
    {
        public ContractType contractType;
        public string subType => contractType?.name;
        public readonly List<ContractBehaviour> Behaviours = new List<ContractBehaviour>();

        public ConfiguredContract() { }

        public ConfiguredContract(ContractType type)
        {
            contractType = type;
            foreach (ParameterFactory f in type.ParamFactories)
                AddParameter(f.Generate(this));
            foreach (BehaviourFactory f in type.BehaviourFactories)
            {
                ContractBehaviour b = f.Generate(this);
                b.contract = this;
                Behaviours.Add(b);
            }
        }

        public override string Title => contractType.title ?? contractType.name;

        /// <summary>Its contract type and behaviours (BEHAVIOUR nodes).</summary>
        protected override void OnSave(ConfigNode node)
        {
            node.AddValue("subtype", subType);
            foreach (ContractBehaviour b in Behaviours)
                b.Save(node.AddNode("BEHAVIOUR"));
        }

        protected override void OnLoad(ConfigNode node)
        {
            contractType = ContractType.AllContractTypes.FirstOrDefault(t => t.name == node.GetValue("subtype"))
                ?? throw new ArgumentException("no contract type " + node.GetValue("subtype"));
            foreach (ConfigNode n in node.GetNodes("BEHAVIOUR"))
            {
                var b = AssemblyLoader.Create<ContractBehaviour>(n.GetValue("name"));
                b.contract = this;
                b.Load(n);
                Behaviours.Add(b);
            }
        }
        private void Tell(Action<ContractBehaviour> hear) { foreach (ContractBehaviour b in Behaviours.ToList()) hear(b); }
        protected override void OnOffered() => Tell(b => b.OnOffered());
        protected override void OnAccepted() => Tell(b => b.OnAccepted());
        protected override void OnDeclined() => Tell(b => b.OnDeclined());
        protected override void OnCancelled() => Tell(b => b.OnCancelled());
        protected override void OnWithdrawn() => Tell(b => b.OnWithdrawn());
        protected override void OnFailed() => Tell(b => b.OnFailed());
        protected override void OnCompleted()
        {
            Funding.Instance?.AddFunds(contractType.rewardFunds, TransactionReasons.ContractReward);
            if (contractType.rewardReputation != 0f)
                Reputation.Instance?.AddReputation(contractType.rewardReputation, TransactionReasons.ContractReward);
            Tell(b => b.OnCompleted());
        }
        protected override void OnFinished() => Tell(b => b.OnFinished()); // finished: completed, failed or cancelled
    }

    /// <summary>
    /// Offers each enabled contract type whose requirements are met, up to the offer limit, once at a
    /// time and not again in the scene where it was declined or withdrawn; withdraws an offer, or fails
    /// an active contract (requirements with checkOnActiveContract), whose requirements no longer hold.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames,
        GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
    public class ContractPreLoader : ScenarioModule
    {
        private readonly HashSet<ConfiguredContract> offers = new HashSet<ConfiguredContract>();

        private void Update()
        {
            ContractSystem system = ContractSystem.Instance;
            if (system == null || HighLogic.CurrentGame == null)
                return;
            foreach (ConfiguredContract c in system.Contracts.OfType<ConfiguredContract>().ToList())
            {
                offers.Add(c);
                bool active = c.ContractState == Contract.State.Active;
                if (c.contractType.Requirements.All(r => (active && !r.checkOnActiveContract) || r.CheckRequirement(c)))
                    continue;
                if (active) c.Fail();
                else c.Withdraw();
            }
            var refused = new HashSet<ContractType>(offers.Where(c => c.ContractState == Contract.State.Declined || c.ContractState == Contract.State.Withdrawn).Select(c => c.contractType));
            int limit = HighLogic.CurrentGame.Parameters.CustomParams<ContractConfiguratorParameters>().trivialContractLimit; // the stand-in's types are all trivial
            foreach (ContractType t in ContractType.AllValidContractTypes.Where(t => t.enabled))
            {
                if (system.Contracts.Count(c => c.ContractState == Contract.State.Offered) >= limit)
                    break;
                if (refused.Contains(t) || system.Contracts.Any(c => c is ConfiguredContract cc && cc.contractType == t)
                    || (t.maxCompletions > 0 && t.ActualCompletions() >= t.maxCompletions) || !t.Requirements.All(r => r.CheckRequirement(null)))
                    continue;
                var contract = new ConfiguredContract(t);
                contract.Offer();
                if (t.autoAccept)
                    contract.Accept();
            }
        }
    }

    public class ContractConfiguratorParameters : GameParameters.CustomParameterNode
    {
        public enum MissionControlButton { All, Available, Active, Archive }
        public MissionControlButton lastMCButton = MissionControlButton.All;
        public int trivialContractLimit = 2, significantContractLimit = 2, exceptionalContractLimit = 2;
    }
}

namespace ContractConfigurator.Parameters
{
    /// <summary>A parameter met by a vessel: complete while the checked vessel meets the condition.</summary>
    public abstract class VesselParameter : ContractParameter
    {
        protected VesselParameter(string title) { this.title = title; }

        protected abstract bool VesselMeetsCondition(Vessel vessel);
        protected virtual string GetParameterTitle() => title;
        protected override string GetTitle() => GetParameterTitle();
        protected virtual void OnParameterSave(ConfigNode node) { }
        protected virtual void OnParameterLoad(ConfigNode node) { }

        protected sealed override void OnSave(ConfigNode node)
        {
            node.AddValue("title", title);
            OnParameterSave(node);
        }

        protected sealed override void OnLoad(ConfigNode node)
        {
            title = node.GetValue("title");
            OnParameterLoad(node);
        }

        protected virtual bool CheckVessel(Vessel vessel)
        {
            if (vessel == null)
                return false;
            bool met = VesselMeetsCondition(vessel);
            if (met) SetComplete();
            else if (State == ParameterState.Complete) SetIncomplete();
            return met;
        }
    }
}

namespace ContractConfigurator.ExpressionParser
{
    public class DataNode { }

    public interface IExpressionParserRegistrer
    {
        void RegisterExpressionParsers();
    }

    public class Function
    {
        public static readonly Dictionary<string, Function> Global = new Dictionary<string, Function>();
        public readonly string Name;
        protected Function(string name) { Name = name; }
        public virtual object Invoke() => null;
    }

    public class Function<T> : Function
    {
        private readonly Func<T> function;
        public Function(string name, Func<T> function, bool deterministic = true) : base(name) { this.function = function; }
        public override object Invoke() => function();
    }

    /// <summary>The expression parsers; global functions are callable from any expression by name.</summary>
    public abstract class BaseParser
    {
        protected static void RegisterGlobalFunction(Function function) => Function.Global[function.Name] = function;

        public abstract System.Reflection.MethodInfo methodParseStatementInner { get; }
        public abstract System.Reflection.MethodInfo methodGetRval { get; }
        public abstract System.Reflection.MethodInfo methodApplyBooleanOperator { get; }
        public abstract System.Reflection.MethodInfo methodParseStatement { get; }
        public abstract System.Reflection.MethodInfo methodParseMethod { get; }
        public abstract System.Reflection.MethodInfo methodCompleteIdentifierParsing { get; }
        public abstract System.Reflection.MethodInfo method_ConvertType { get; }
        public abstract void ExecuteAndStoreExpression(string key, string expression, DataNode dataNode);
        public abstract object ParseExpressionGeneric(string key, string expression, DataNode dataNode);
    }
}

namespace ContractConfigurator.Util
{
    /// <summary>Mission Control's contract list as the plug-in draws it.</summary>
    public class MissionControlUI : MonoBehaviour
    {
        public static MissionControlUI Instance;
        public int ticks;
        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Update() => ticks++;
        /// <summary>
        /// This stub only logs; the plug-in's Mission Control filters the contract list it shows
        /// when this button is clicked.
        /// </summary>
        public void OnClickAll(bool selected) => Debug.Log("Mission Control: showing all contracts");
    }
}
