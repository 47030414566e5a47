// Stand-in for the game's strategy system (Administration building). The strategies come from the
// STRATEGY config nodes: name, and EFFECT nodes whose name is the effect class and whose values
// fill its fields; the save keeps which of them are active.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Strategies
{
    [KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames,
        GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
    public class StrategySystem : ScenarioModule
    {
        public static StrategySystem Instance { get; private set; }
        public List<Strategy> Strategies { get; } = new List<Strategy>();

        public override void OnAwake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public override void OnLoad(ConfigNode node)
        {
            Strategies.Clear();
            foreach (ConfigNode config in GameDatabase.Instance.GetConfigNodes("STRATEGY"))
            {
                Strategy s = Strategy.Load(config);
                s.IsActive = node.GetNodes("STRATEGY").Any(n => n.GetValue("name") == s.Name && n.GetValue("isActive") == "True");
                Strategies.Add(s);
            }
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (Strategy s in Strategies)
            {
                ConfigNode n = node.AddNode("STRATEGY");
                n.AddValue("name", s.Name);
                n.AddValue("isActive", s.IsActive);
            }
        }
    }

    public class StrategyConfig
    {
        public string Name;
        public float RequiredReputationMin, RequiredReputationMax;
    }

    public class Strategy
    {
        internal string Name;
        public StrategyConfig Config;
        public bool IsActive { get; internal set; }
        public List<StrategyEffect> Effects { get; } = new List<StrategyEffect>();

        internal static Strategy Load(ConfigNode node)
        {
            var s = new Strategy { Name = node.GetValue("name") };
            s.Config = new StrategyConfig { Name = s.Name };
            node.TryGetValue("requiredReputationMin", ref s.Config.RequiredReputationMin);
            node.TryGetValue("requiredReputationMax", ref s.Config.RequiredReputationMax);
            foreach (ConfigNode e in node.GetNodes("EFFECT"))
            {
                Type t = typeof(StrategyEffect).Assembly.GetType("Strategies.Effects." + e.GetValue("name"));
                if (t == null)
                    continue;
                var effect = (StrategyEffect)Activator.CreateInstance(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (e.HasValue(f.Name))
                        f.SetValue(effect, f.FieldType.IsEnum ? Enum.Parse(f.FieldType, e.GetValue(f.Name)) : Convert.ChangeType(e.GetValue(f.Name), f.FieldType));
                s.Effects.Add(effect);
            }
            return s;
        }
    }

    public class StrategyEffect { }
}

namespace Strategies.Effects
{
    public class CurrencyConverter : StrategyEffect
    {
        private Currency input;
        private Currency output;
        private float minRate, maxRate, minShare;
    }
}
