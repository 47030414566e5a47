/*
 * Explains on screen why toggling a bimodal engine has no effect when its current configuration
 * has no applicable secondary mode. The prefix only adds a message and lets ToggleMode run as
 * usual. Explain searches the module's configurations for one that has a secondary. It prefers one
 * already unlocked, then one researched but not bought. It then words the message around that
 * config's state.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RealFuels;
using UnityEngine;

namespace RPAxe
{
    // A bimodal toggle on a config with no secondary config does nothing; this says why on screen.
    [HarmonyPatch(typeof(ModuleBimodalEngineConfigs), "ToggleMode")]
    internal static class AxeBimodalToggleExplain
    {
        [HarmonyPrefix]
        internal static void Prefix(ModuleBimodalEngineConfigs __instance)
        {
            try
            {
                // A null config counts as having no secondary, so the message is still shown.
                if (__instance == null || HasSecondary(__instance.config)) return;
                ScreenMessages.PostScreenMessage(Explain(__instance), 6f, ScreenMessageStyle.UPPER_LEFT);
            }
            catch (System.Exception e) { Debug.LogError("[AXE] Bimodal toggle explain failed: " + e); }
        }

        // Applicability is the module's own answer (FilterDisplayConfigs).
        private static List<ConfigNode> Patches(ConfigNode config)
        {
            if (config == null) return new List<ConfigNode>();
            // Only the SUBCONFIG nodes that the config filter lets through count as secondaries.
            return ConfigFilters.Instance.FilterDisplayConfigs(config.GetNodes("SUBCONFIG").ToList());
        }

        private static bool HasSecondary(ConfigNode config) => Patches(config).Count > 0;

        private static string DisplayName(ConfigNode config) =>
            config.HasValue("displayName") ? config.GetValue("displayName") : config.GetValue("name");

        private static string Explain(ModuleBimodalEngineConfigs module)
        {
            string mode = string.IsNullOrEmpty(module.toSecondaryText) ? "That mode" : module.toSecondaryText;
            string onPart = module.config == null ? null : DisplayName(module.config);

            // The configuration with a real secondary behind it: reachable now, or one step away.
            ConfigNode real = null; int best = -1;
            foreach (ConfigNode candidate in module.configs ?? new List<ConfigNode>())
            {
                if (candidate == null || !HasSecondary(candidate)) continue;
                // Score 2 means unlocked on this part, 1 means researched but not bought, and 0
                // means not researched. The strict > keeps the first config among ties. For
                // example, configs scored 1, 2, 2 pick the second one.
                int score = EngineConfigTechLevels.UnlockedConfig(candidate, module.part) ? 2
                    : (EngineConfigTechLevels.CanConfig(candidate) ? 1 : 0);
                if (score > best) { best = score; real = candidate; }
            }

            if (real == null)
                return mode + ": this engine has no second operating mode.";

            string found = mode + " needs the " + DisplayName(real) + " configuration"
                + (string.IsNullOrEmpty(onPart) ? "" : " (this engine is on " + onPart + ")") + ".\n";

            // best selects the wording: 2 says to select the config, 1 says to buy it, and 0 falls
            // through to naming its tech.
            if (best == 2) return found + "Select it in the engine configs window.";
            if (best == 1)
            {
                double cost = EntryCostManager.Instance == null ? 0d : EntryCostManager.Instance.ConfigEntryCost(real.GetValue("name"));
                return found + string.Format("Unlock it in the engine configs window — {0:N0} funds.", cost);
            }

            string techRequired = real.GetValue("techRequired");
            string tech = string.IsNullOrEmpty(techRequired) ? null : ResearchAndDevelopment.GetTechnologyTitle(techRequired);
            return found + "Not researched yet: " + (string.IsNullOrEmpty(tech) ? "its tech node" : tech);
        }
    }
}
