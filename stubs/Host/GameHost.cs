// Stand-in for the game's own start-up and scene handling: loads the plug-in assembly and the
// GameData/ configs, starts the plug-in's [KSPAddon] classes scene by scene, creates and loads the
// scenario modules of a career game from a save file, runs frames and saves the game.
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
        private readonly string savePath;
        private readonly List<Assembly> assemblies = new List<Assembly>();
        private readonly HashSet<Type> onceStarted = new HashSet<Type>();
        private readonly List<ScenarioModule> scenarioModules = new List<ScenarioModule>();

        public GameHost(string rootPath, string savePath)
        {
            this.savePath = savePath;
            KSPUtil.ApplicationRootPath = rootPath;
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
            StoreScenarios();
            PlayerLoop.UnloadScene();
            Console.WriteLine("== scene " + scene);
            HighLogic.LoadedScene = scene;
            if (scene == GameScenes.MAINMENU)
                HighLogic.CurrentGame = null;
            else if (HighLogic.CurrentGame == null)
                HighLogic.CurrentGame = LoadGame();
            if (scene == GameScenes.EDITOR)
                EditorDriver.editorFacility = facility;
            if (HighLogic.CurrentGame != null)
                StartScenarios(scene);
            StartAddons((KSPAddon.Startup)(int)scene);
            StartAddons(KSPAddon.Startup.EveryScene);
        }

        public void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
                PlayerLoop.RunFrame();
        }

        public void PressKey(KeyCode key) => Input.PressKey(key);

        /// <summary>Writes the current game, with each live scenario module's state, to the save file.</summary>
        public void Save()
        {
            if (HighLogic.CurrentGame == null)
                return;
            StoreScenarios();
            var root = new ConfigNode();
            ConfigNode game = root.AddNode("GAME");
            game.AddValue("Mode", HighLogic.CurrentGame.Mode);
            HighLogic.CurrentGame.Parameters.Save(game.AddNode("PARAMETERS"));
            foreach (ConfigNode s in HighLogic.CurrentGame.scenarios)
                game.AddNode(s);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(savePath)));
            root.Save(savePath);
            Console.WriteLine("Game saved to " + savePath);
        }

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

        /// <summary>A career game from the save file, or a new one (Normal difficulty) when there is none.</summary>
        private Game LoadGame()
        {
            ConfigNode saved = ConfigNode.Load(savePath)?.GetNode("GAME");
            var game = new Game { Mode = Game.Modes.CAREER };
            if (saved != null)
            {
                game.Mode = (Game.Modes)Enum.Parse(typeof(Game.Modes), saved.GetValue("Mode"));
                game.Parameters = new GameParameters();
                game.Parameters.Load(saved.GetNode("PARAMETERS") ?? new ConfigNode());
                game.scenarios.AddRange(saved.GetNodes("SCENARIO"));
            }
            else
                game.Parameters = GameParameters.GetDefaultParameters(game.Mode, GameParameters.Preset.Normal);
            ScenarioCreationOptions wanted = game.Mode switch
            {
                Game.Modes.CAREER => saved != null ? ScenarioCreationOptions.AddToExistingCareerGames : ScenarioCreationOptions.AddToNewCareerGames,
                Game.Modes.SCIENCE_SANDBOX => saved != null ? ScenarioCreationOptions.AddToExistingScienceSandboxGames : ScenarioCreationOptions.AddToNewScienceSandboxGames,
                _ => saved != null ? ScenarioCreationOptions.AddToExistingSandboxGames : ScenarioCreationOptions.AddToNewSandboxGames,
            };
            foreach ((Type type, KSPScenario attr) in ScenarioTypes())
                if ((attr.createOptions & wanted) != 0 && !game.scenarios.Any(s => s.GetValue("name") == type.Name))
                {
                    var node = new ConfigNode("SCENARIO");
                    node.AddValue("name", type.Name);
                    game.scenarios.Add(node);
                }
            Console.WriteLine((saved != null ? "Loaded " : "New ") + game.Mode + " game (" + savePath + ")");
            return game;
        }

        private void StartScenarios(GameScenes scene)
        {
            var types = ScenarioTypes().ToDictionary(x => x.type.Name);
            var started = new List<(ScenarioModule, ConfigNode)>();
            foreach (ConfigNode node in HighLogic.CurrentGame.scenarios)
                if (types.TryGetValue(node.GetValue("name"), out var st) && st.attr.tgtScenes.Contains(scene))
                    started.Add(((ScenarioModule)new GameObject(st.type.Name).AddComponent(st.type), node));
            foreach ((ScenarioModule module, ConfigNode node) in started)
            {
                module.Load(node);
                scenarioModules.Add(module);
            }
        }

        /// <summary>Each live scenario module writes its state back into the game.</summary>
        private void StoreScenarios()
        {
            foreach (ScenarioModule module in scenarioModules.Where(m => m))
            {
                string name = module.GetType().Name;
                var node = new ConfigNode("SCENARIO");
                node.AddValue("name", name);
                module.Save(node);
                int i = HighLogic.CurrentGame.scenarios.FindIndex(s => s.GetValue("name") == name);
                HighLogic.CurrentGame.scenarios[i] = node;
            }
            scenarioModules.RemoveAll(m => !m);
        }
    }
}
