// Stand-in for the game's own start-up and scene handling: loads the plug-in assembly and the
// GameData/ configs, starts the plug-in's [KSPAddon] classes scene by scene, loads a career game
// from saves/<folder>/persistent.sfs (or starts a new one), runs frames and saves the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    public class GameHost
    {
        private readonly List<Assembly> assemblies = new List<Assembly>();
        private readonly HashSet<Type> onceStarted = new HashSet<Type>();

        public GameHost(string rootPath, string saveFolder)
        {
            KSPUtil.ApplicationRootPath = Path.TrimEndingDirectorySeparator(rootPath) + Path.DirectorySeparatorChar; // the game gives it with the separator
            HighLogic.SaveFolder = saveFolder;
        }

        /// <summary>The game's start: configs, the plug-in, the Instantly addons, the part loader, the main menu.</summary>
        public void Start()
        {
            PlayerLoop.Reset();
            HighLogic.CurrentGame = null;
            HighLogic.LoadedScene = GameScenes.LOADING;
            InputLockManager.lockStack.Clear();
            GameDatabase.Load(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"));
            assemblies.Clear();
            assemblies.Add(typeof(ScenarioModule).Assembly);
            assemblies.Add(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RP-AXE.dll")));
            StartAddons(KSPAddon.Startup.Instantly);
            PlayerLoop.RunFrame();
            GameEvents.OnPartLoaderLoaded.Fire();
            EnterScene(GameScenes.MAINMENU);
        }

        public void EnterScene(GameScenes scene, EditorFacility facility = EditorFacility.VAB)
        {
            if (scene == GameScenes.MAINMENU)
                Save(); // the game saves itself on its way back to the main menu
            ScenarioRunner.Store(HighLogic.CurrentGame);
            PlayerLoop.UnloadScene();
            Console.WriteLine("== scene " + scene);
            HighLogic.LoadedScene = scene;
            if (scene == GameScenes.MAINMENU)
            {
                HighLogic.CurrentGame = null;
                new GameObject("MainMenu").AddComponent<MainMenu>();
            }
            else if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.scenarios.Count == 0)
                HighLogic.CurrentGame = LoadGame(HighLogic.CurrentGame);
            if (scene == GameScenes.EDITOR)
                EditorDriver.editorFacility = facility;
            if (scene == GameScenes.SPACECENTER)
                foreach (Type building in new[] { typeof(RnDBuilding), typeof(MissionControlBuilding), typeof(AdministrationFacility), typeof(CrewFacility) })
                    new GameObject(building.Name).AddComponent(building);
            if (HighLogic.CurrentGame != null)
                ScenarioRunner.Start(HighLogic.CurrentGame, scene, ScenarioTypes().ToDictionary(x => x.type.Name, x => x.type));
            StartAddons((KSPAddon.Startup)(int)scene);
            StartAddons(KSPAddon.Startup.EveryScene);
        }

        public void RunFrames(int count)
        {
            for (int i = 0; i < count && !Application.QuitRequested; i++)
            {
                PlayerLoop.RunFrame();
                // A scene the plug-in asked for (HighLogic.LoadScene) loads after the frame.
                if (HighLogic.PendingScene is GameScenes next)
                {
                    HighLogic.PendingScene = null;
                    EnterScene(next, EditorDriver.editorFacility);
                }
            }
        }

        public void PressKey(KeyCode key) => Input.PressKey(key);

        /// <summary>Writes the current game, with each live scenario module's state, to the save file.</summary>
        public void Save() => GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);

        public void Quit()
        {
            Save();
            PlayerLoop.Reset();
        }

        private void StartAddons(KSPAddon.Startup startup)
        {
            foreach (Assembly a in assemblies)
                foreach (Type t in a.GetTypes())
                {
                    var addon = t.GetCustomAttribute<KSPAddon>();
                    if (addon == null || addon.startup != startup || !typeof(MonoBehaviour).IsAssignableFrom(t))
                        continue;
                    if (addon.once && !onceStarted.Add(t))
                        continue;
                    new GameObject(t.Name).AddComponent(t);
                }
        }

        private IEnumerable<(Type type, KSPScenario attr)> ScenarioTypes() =>
            assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(ScenarioModule).IsAssignableFrom(t) && t.GetCustomAttribute<KSPScenario>() != null)
                .Select(t => (t, t.GetCustomAttribute<KSPScenario>()));

        /// <summary>The game started from the main menu, else a career game from the save file, or a new one (Normal difficulty) when there is none.</summary>
        private Game LoadGame(Game started)
        {
            Game game = started ?? GamePersistence.LoadGame("persistent", HighLogic.SaveFolder, true, false);
            bool saved = started == null && game != null;
            game ??= new Game { Mode = Game.Modes.CAREER, Parameters = GameParameters.GetDefaultParameters(Game.Modes.CAREER, GameParameters.Preset.Normal) };
            ScenarioCreationOptions wanted = game.Mode switch
            {
                Game.Modes.CAREER => saved ? ScenarioCreationOptions.AddToExistingCareerGames : ScenarioCreationOptions.AddToNewCareerGames,
                Game.Modes.SCIENCE_SANDBOX => saved ? ScenarioCreationOptions.AddToExistingScienceSandboxGames : ScenarioCreationOptions.AddToNewScienceSandboxGames,
                _ => saved ? ScenarioCreationOptions.AddToExistingSandboxGames : ScenarioCreationOptions.AddToNewSandboxGames,
            };
            foreach ((Type type, KSPScenario attr) in ScenarioTypes())
                if ((attr.createOptions & wanted) != 0 && !game.scenarios.Any(s => s.GetValue("name") == type.Name))
                {
                    var node = new ConfigNode("SCENARIO");
                    node.AddValue("name", type.Name);
                    game.scenarios.Add(node);
                }
            Console.WriteLine((saved ? "Loaded " : "New ") + game.Mode + " game (saves/" + HighLogic.SaveFolder + ")");
            return game;
        }
    }
}
