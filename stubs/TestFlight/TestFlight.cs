// Stand-in for the TestFlight plug-in: its scenario, which keeps the career's TestFlight settings in
// the save (SettingsAlwaysMaxData: every part flies with its reliability data full). Called members only.
namespace TestFlightCore
{
    [KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames
        | ScenarioCreationOptions.AddToNewScienceSandboxGames | ScenarioCreationOptions.AddToExistingScienceSandboxGames,
        GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
    public class TestFlightManagerScenario : ScenarioModule
    {
        public static TestFlightManagerScenario Instance { get; private set; }

        public bool SettingsAlwaysMaxData { get; set; }

        public override void OnAwake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public override void OnLoad(ConfigNode node)
        {
            bool alwaysMaxData = false;
            node.TryGetValue("alwaysMaxData", ref alwaysMaxData);
            SettingsAlwaysMaxData = alwaysMaxData;
        }

        public override void OnSave(ConfigNode node) => node.AddValue("alwaysMaxData", SettingsAlwaysMaxData);
    }
}
