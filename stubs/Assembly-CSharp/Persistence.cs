// Stand-in for the game's save files and scenario runner: a game is written to and read from
// <root>/saves/<folder>/<name>.sfs as a GAME node (Mode, UT, PARAMETERS, one SCENARIO node per
// scenario module, the VESSEL in flight); the live scenario modules of a scene write their state
// back into the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public enum SaveMode { OVERWRITE, APPEND, ABORT }

public static class ScenarioRunner
{
    private static readonly List<(ScenarioModule module, Game game)> live = new List<(ScenarioModule, Game)>();

    /// <summary>Creates the game's scenario modules that belong to this scene and loads their state.</summary>
    public static void Start(Game game, GameScenes scene, IDictionary<string, Type> types)
    {
        var started = new List<(ScenarioModule, ConfigNode)>();
        foreach (ConfigNode node in game.scenarios)
            if (types.TryGetValue(node.GetValue("name"), out Type t) && t.GetCustomAttribute<KSPScenario>().tgtScenes.Contains(scene))
                started.Add(((ScenarioModule)new GameObject(t.Name).AddComponent(t), node));
        foreach ((ScenarioModule module, ConfigNode node) in started)
        {
            module.Load(node);
            live.Add((module, game));
        }
    }

    /// <summary>Each live scenario module of this game writes its state back into it; in flight, the flight as it stands too.</summary>
    public static void Store(Game game)
    {
        live.RemoveAll(m => !m.module);
        if (game == null)
            return;
        if (HighLogic.LoadedSceneIsFlight)
            game.flightState = FlightGlobals.ActiveVessel ? FlightGlobals.ActiveVessel.Save() : null;
        foreach ((ScenarioModule module, Game of) in live)
        {
            if (of != game)
                continue;
            string name = module.GetType().Name;
            var node = new ConfigNode("SCENARIO");
            node.AddValue("name", name);
            module.Save(node);
            int i = game.scenarios.FindIndex(s => s.GetValue("name") == name);
            game.scenarios[i] = node;
        }
    }
}

public static class GamePersistence
{
    private static string PathOf(string name, string folder) => Path.Combine(KSPUtil.ApplicationRootPath, "saves", folder, name + ".sfs");

    public static string SaveGame(string saveFileName, string saveFolder, SaveMode saveMode)
    {
        Game game = HighLogic.CurrentGame;
        if (game == null)
            return "";
        ScenarioRunner.Store(game);
        var root = new ConfigNode();
        ConfigNode node = root.AddNode("GAME");
        node.AddValue("Mode", game.Mode);
        node.AddValue("UT", Planetarium.GetUniversalTime().ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        game.Parameters.Save(node.AddNode("PARAMETERS"));
        foreach (ConfigNode s in game.scenarios)
            node.AddNode(s);
        if (game.flightState != null)
            node.AddNode(game.flightState);
        string path = PathOf(saveFileName, saveFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        root.Save(path);
        Console.WriteLine("Game saved to " + path);
        return saveFileName;
    }

    /// <summary>The saved game, or null when there is no such save.</summary>
    public static Game LoadGame(string filename, string saveFolder, bool nullIfIncompatible, bool suppressIncompatibleMessage)
    {
        ConfigNode saved = ConfigNode.Load(PathOf(filename, saveFolder))?.GetNode("GAME");
        if (saved == null)
            return null;
        var game = new Game { config = saved, Mode = (Game.Modes)Enum.Parse(typeof(Game.Modes), saved.GetValue("Mode")), Parameters = new GameParameters() };
        game.Parameters.Load(saved.GetNode("PARAMETERS") ?? new ConfigNode());
        game.scenarios.AddRange(saved.GetNodes("SCENARIO"));
        game.flightState = saved.GetNode("VESSEL");
        double ut = 0;
        if (saved.TryGetValue("UT", ref ut))
            Planetarium.SetUniversalTime(ut); // the game's time goes on from where it was saved
        return game;
    }
}
