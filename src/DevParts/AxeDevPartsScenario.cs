/*
 * Stores the career-only developer-parts switch in the savegame and exposes the live scenario
 * through a static Instance, so other code can read or change the switch without holding a
 * reference. Awake publishes the instance. Destroy clears it only while it is still the current
 * one. The flag round-trips under the key "devPartsOn".
 */
using UnityEngine;

namespace RPAxe.DevParts
{
    /// <summary>
    /// Holds the developer-parts switch for a career game (persisted in the savegame).
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames,
        GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
    public class AxeDevPartsScenario : ScenarioModule
    {
        public bool DevPartsOn;  // persisted as "devPartsOn" (savegame)

        public static AxeDevPartsScenario Instance { get; private set; }

        public override void OnAwake()
        {
            base.OnAwake();
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            bool v;
            // A missing key or an unparsable value both leave the switch off; only a value that
            // parses to true turns it on.
            DevPartsOn = node.HasValue("devPartsOn") && bool.TryParse(node.GetValue("devPartsOn"), out v) && v;
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            node.SetValue("devPartsOn", DevPartsOn, true);
        }
    }
}
