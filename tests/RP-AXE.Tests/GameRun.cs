using System;
using System.IO;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RPAxe.Tests
{
    /// <summary>The stand-in game started as the host starts it, with what it prints captured.</summary>
    public sealed class GameRun : IDisposable
    {
        public static readonly string Root = FindRoot();
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _out = new StringWriter();
        public readonly string SaveFolder = "test-" + Guid.NewGuid();
        public string SavePath => Path.Combine(Root, "saves", SaveFolder, "persistent.sfs");
        public readonly GameHost Host;

        public GameRun(string save = null)
        {
            if (save != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                File.WriteAllText(SavePath, save);
            }
            Console.SetOut(_out);
            // a fresh game process: the plug-in's static state starts empty
            HarmonyLib.AccessTools.Field(typeof(AxeProgramHandler).Assembly.GetType("RPAxe.AxeProgramGroupVisibility"), "_loadable").SetValue(null, null);
            HarmonyLib.AccessTools.Field(typeof(AxeProgramHandler).Assembly.GetType("RPAxe.RnD.AxeTreeRenderBootstrap"), "created").SetValue(null, false);
            HarmonyLib.AccessTools.Field(typeof(AxeProgramHandler).Assembly.GetType("RPAxe.RnD.AxeTreeRenderHost"), "installed").SetValue(null, false);
            new HarmonyLib.Harmony("rpaxe.tree.render").UnpatchAll("rpaxe.tree.render"); // the render host patches and listens anew
            KSP.UI.Screens.RDTechTree.OnTechTreeSpawn = new EventData<KSP.UI.Screens.RDTechTree>();
            Host = new GameHost(Root, SaveFolder);
            Host.Start();
        }

        public string Output => _out.ToString();

        /// <summary>Enters a scene and runs a few frames there.</summary>
        public GameRun Scene(GameScenes scene, EditorFacility facility = EditorFacility.VAB, int frames = 3)
        {
            Host.EnterScene(scene, facility);
            Host.RunFrames(frames);
            return this;
        }

        /// <summary>These parts built in the VAB, with two frames for the editor to set them up.</summary>
        public GameRun Build(params string[] parts)
        {
            Scene(GameScenes.EDITOR);
            foreach (string part in parts)
                Host.AddPart(part);
            Host.RunFrames(2);
            return this;
        }

        /// <summary>These parts built in the VAB, launched, one frame of flight.</summary>
        public GameRun Launch(params string[] parts)
        {
            Build(parts);
            EditorLogic.fetch.goForLaunch();
            Host.RunFrames(1);
            return this;
        }

        public int Count(string text)
        {
            int n = 0;
            for (int i = Output.IndexOf(text, StringComparison.Ordinal); i >= 0; i = Output.IndexOf(text, i + 1, StringComparison.Ordinal))
                n++;
            return n;
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            Console.SetOut(_console);
            if (Directory.Exists(Path.GetDirectoryName(SavePath)))
                Directory.Delete(Path.GetDirectoryName(SavePath), true);
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "GameData", "RP-AXE")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
