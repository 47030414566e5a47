// Stand-in for the KSC Switcher plug-in: the launch sites of its config (KSCSWITCHER { defaultSite
// LaunchSites { Site { name latitude longitude } } }), the switch that moves the space center (and
// its ground station) to one, and the scenario that saves the last site. Called members only.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace regexKSP
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class KSCLoader : MonoBehaviour
    {
        public static KSCLoader instance;
        public KSCSiteManager Sites;

        private void Awake()
        {
            instance = this;
            DontDestroyOnLoad(this);
            ConfigNode config = GameDatabase.Instance.GetConfigNodes("KSCSWITCHER").FirstOrDefault() ?? new ConfigNode("KSCSWITCHER");
            Sites = new KSCSiteManager
            {
                defaultSite = config.GetValue("defaultSite"),
                sites = config.GetNode("LaunchSites")?.GetNodes("Site").ToList() ?? new List<ConfigNode>(),
            };
        }
    }

    public class KSCSiteManager
    {
        public string lastSite, defaultSite;
        internal List<ConfigNode> sites;

        public ConfigNode GetSiteByName(string name) => sites.Find(s => s.GetValue("name") == name);
    }

    public static class KSCSwitcher
    {
        /// <summary>The space center moves to the site, which becomes the last one; the camera follows it.</summary>
        public static void SetSiteAndResetCamera(ConfigNode site, bool powerSave)
        {
            SpaceCenter.Instance.Latitude = double.Parse(site.GetValue("latitude"), CultureInfo.InvariantCulture);
            SpaceCenter.Instance.Longitude = double.Parse(site.GetValue("longitude"), CultureInfo.InvariantCulture);
            KSCLoader.instance.Sites.lastSite = site.GetValue("name");
            if (LastKSC.fetch != null)
                LastKSC.fetch.lastSite = site.GetValue("name");
            Debug.Log("KSC Switcher: space center moved to " + site.GetValue("name"));
        }
    }

    /// <summary>The last site switched to, kept in the save (LastLaunchSite) and switched back to on load.</summary>
    [KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames,
        GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
    public class LastKSC : ScenarioModule
    {
        public static LastKSC fetch { get; private set; }
        public string lastSite;

        public override void OnAwake() => fetch = this;
        private void OnDestroy() { if (fetch == this) fetch = null; }

        public override void OnLoad(ConfigNode node)
        {
            lastSite = node.GetValue("LastLaunchSite");
            ConfigNode site = lastSite == null ? null : KSCLoader.instance?.Sites.GetSiteByName(lastSite);
            if (site != null)
                KSCSwitcher.SetSiteAndResetCamera(site, false);
        }

        public override void OnSave(ConfigNode node)
        {
            if (lastSite != null)
                node.AddValue("LastLaunchSite", lastSite);
        }
    }
}
