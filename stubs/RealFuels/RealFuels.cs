// Stand-in for the Real Fuels plug-in: engine configurations of a part (CONFIG nodes), the window
// that lists them, and their research and entry-cost unlocks (saved with the game); a tank sized by its part's volume.
// Called members only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RealFuels
{
    public class ModuleEngineConfigsBase : PartModule
    {
        /// <summary>The configuration in use, and all the part offers (its CONFIG nodes).</summary>
        public ConfigNode config;
        public List<ConfigNode> configs = new List<ConfigNode>();
        [KSPField(isPersistant = true)] public string configuration = "";
        private EngineConfigGUI window;

        public override void OnLoad(ConfigNode node)
        {
            if (node.HasNode("CONFIG"))
                configs = node.GetNodes("CONFIG").ToList();
            config = configs.Find(c => c.GetValue("name") == configuration) ?? configs.FirstOrDefault();
            configuration = config?.GetValue("name") ?? "";
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Engine configs")]
        public void ShowEngineConfigs() => window = window == null ? new EngineConfigGUI(this) : null;

        private void OnGUI() => window?.Draw();

        internal void SetConfiguration(ConfigNode node)
        {
            config = node;
            configuration = node.GetValue("name");
            Debug.Log("Real Fuels: " + part.partInfo.title + " runs on " + configuration);
        }
    }

    /// <summary>A tank of one of its part's resources, sized by the volume the part sends (OnPartVolumeChanged, in m³):
    /// it holds unitsPerVolume of the resource and weighs massPerVolume (t) for each m³.</summary>
    public class ModuleFuelTanks : PartModule, IPartMassModifier
    {
        [KSPField] public string resourceName = "ElectricCharge";
        [KSPField] public float unitsPerVolume;
        [KSPField] public float massPerVolume;
        [KSPField(isPersistant = true)] public float volume;
        public float mass;

        public void OnPartVolumeChanged(BaseEventDetails data)
        {
            volume = (float)data.Get<double>("newTotalVolume");
            PartResource resource = part.Resources[resourceName];
            if (resource == null)
                return;
            resource.maxAmount = volume * unitsPerVolume;
            resource.amount = Math.Min(resource.amount, resource.maxAmount);
        }

        public void CalculateMass() => mass = volume * massPerVolume;

        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit) => mass;
        public ModifierChangeWhen GetModuleMassChangeWhen() => ModifierChangeWhen.FIXED;
    }

    /// <summary>An engine with a second mode: each CONFIG may hold SUBCONFIG nodes for that mode.</summary>
    public class ModuleBimodalEngineConfigs : ModuleEngineConfigsBase
    {
        public string toSecondaryText = "Switch mode";
        public bool isPrimaryMode = true;

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Switch mode")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleMode()
        {
            if (ConfigFilters.Instance.FilterDisplayConfigs(config?.GetNodes("SUBCONFIG").ToList() ?? new List<ConfigNode>()).Count > 0)
                isPrimaryMode = !isPrimaryMode;
        }
    }

    /// <summary>The engine configs window; each row's button applies its configuration.</summary>
    public class EngineConfigGUI
    {
        private ModuleEngineConfigsBase _module;

        public EngineConfigGUI(ModuleEngineConfigsBase module) { _module = module; }

        /// <summary>The window: a row a shown configuration, with an unlock button while its entry cost is unpaid, and its button.</summary>
        internal void Draw() => GUILayout.Window(GetHashCode(), new Rect(), _ =>
        {
            foreach (ConfigNode node in ConfigFilters.Instance.FilterDisplayConfigs(_module.configs))
            {
                string name = node.GetValue("name");
                double cost = EntryCostManager.Instance.ConfigEntryCost(name);
                GUILayout.Label(name + (node == _module.config ? " (in use)" : ""));
                if (!EntryCostManager.Instance.ConfigUnlocked(name) && EngineConfigTechLevels.CanConfig(node) && Funding.Instance.Funds >= cost
                    && GUILayout.Button("Unlock " + name + " for " + cost.ToString("N0")))
                {
                    Funding.Instance.AddFunds(-cost, TransactionReasons.RnDPartPurchase);
                    EntryCostManager.Instance.SetConfigUnlock(name, true);
                }
                DrawActionCell(node, () => _module.SetConfiguration(node));
            }
        }, "Engine configs: " + _module.part.partInfo.title);

        /// <summary>Draws the row's button; a click runs apply.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawActionCell(ConfigNode node, Action apply)
        {
            if (GUILayout.Button(node.GetValue("name")))
                apply();
        }
    }

    public class ConfigFilters
    {
        public static ConfigFilters Instance = new ConfigFilters();

        /// <summary>The configurations shown: those not hidden by a techHidden research.</summary>
        public List<ConfigNode> FilterDisplayConfigs(List<ConfigNode> configs) =>
            configs.Where(c => c != null && !c.HasValue("hidden")).ToList();
    }

    public static class EngineConfigTechLevels
    {
        /// <summary>True when the configuration's techRequired is researched (or it needs none).</summary>
        public static bool CanConfig(ConfigNode config)
        {
            string tech = config.GetValue("techRequired");
            return string.IsNullOrEmpty(tech) || ResearchAndDevelopment.GetTechnologyState(tech) == RDTech.State.Available;
        }

        /// <summary>Researched and its entry cost paid.</summary>
        public static bool UnlockedConfig(ConfigNode config, Part p) =>
            CanConfig(config) && (EntryCostManager.Instance == null || EntryCostManager.Instance.ConfigUnlocked(config.GetValue("name")));
    }

    /// <summary>Entry costs of engine configurations (ENGINECONFIG_ENTRYCOST { name cost }) and which are paid.</summary>
    public class EntryCostManager
    {
        public static EntryCostManager Instance = new EntryCostManager();
        internal readonly HashSet<string> unlocked = new HashSet<string>();

        public double ConfigEntryCost(string configName)
        {
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("ENGINECONFIG_ENTRYCOST"))
                if (n.GetValue("name") == configName)
                    return double.Parse(n.GetValue("cost"), System.Globalization.CultureInfo.InvariantCulture);
            return 0d;
        }

        public bool ConfigUnlocked(string configName) => ConfigEntryCost(configName) <= 0d || unlocked.Contains(configName);
        public void SetConfigUnlock(string configName, bool newVal) { if (newVal) unlocked.Add(configName); else unlocked.Remove(configName); }
    }

    /// <summary>The paid entry costs kept in the game's save (an `unlocked` value each) and loaded with it.</summary>
    [KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames,
        GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT)]
    public class EntryCostUnlocks : ScenarioModule
    {
        public override void OnLoad(ConfigNode node)
        {
            EntryCostManager.Instance.unlocked.Clear();
            EntryCostManager.Instance.unlocked.UnionWith(node.GetValues("unlocked"));
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (string name in EntryCostManager.Instance.unlocked)
                node.AddValue("unlocked", name);
        }
    }
}
