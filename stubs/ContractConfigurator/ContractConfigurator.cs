// Stand-in for the Contract Configurator plug-in: contract types whose factories load their fields
// from config nodes and create the contract's parameters and behaviours. Called members only.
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
        public static bool ParseValue<T>(ConfigNode node, string key, Action<T> setter, IContractConfiguratorFactory obj, Func<T, bool> validation = null)
        {
            if (!node.HasValue(key))
            {
                Debug.LogError("ContractConfigurator: " + obj + ": missing required value '" + key + "'.");
                return false;
            }
            return Parse(node, key, setter, obj, validation);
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

        private static T ParseSingle<T>(string s)
        {
            Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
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

    /// <summary>Something a contract does when it is accepted or completed.</summary>
    public class ContractBehaviour
    {
        public ConfiguredContract contract;

        protected virtual void OnAccepted() { }
        protected virtual void OnCompleted() { }
        protected virtual void OnLoad(ConfigNode node) { }
        protected virtual void OnSave(ConfigNode node) { }

        internal void Accepted() => OnAccepted();
        internal void Completed() => OnCompleted();
    }

    /// <summary>A condition on offering a contract type.</summary>
    public abstract class ContractRequirement : IContractConfiguratorFactory
    {
        public string name;
        protected bool invertRequirement;
        protected readonly List<ContractRequirement> childNodes = new List<ContractRequirement>();
        public IEnumerable<ContractRequirement> ChildRequirements => childNodes;

        public virtual bool LoadFromConfig(ConfigNode configNode)
        {
            name = configNode.GetValue("name");
            return ConfigNodeUtil.ParseValue<bool>(configNode, "invertRequirement", x => invertRequirement = x, this, false);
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

    public class ContractType
    {
        public static readonly List<ContractType> AllContractTypes = new List<ContractType>();
        public static IEnumerable<ContractType> AllValidContractTypes => AllContractTypes.Where(t => t.enabled);

        public string name;
        public string title;
        public string notes;
        public bool enabled { get; set; } = true;
        public bool autoAccept;
        public float rewardFunds;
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
        protected override void OnAccepted() { foreach (ContractBehaviour b in Behaviours) b.Accepted(); }
        protected override void OnCompleted() { foreach (ContractBehaviour b in Behaviours) b.Completed(); }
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
        public void OnClickAll(bool selected) => Debug.Log("Mission Control: showing all contracts");
    }
}
