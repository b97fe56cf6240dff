using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MekEngine.Player
{
    /// <summary>
    /// The program's start, in the place of Unity's player: sets the application's folders, runs the
    /// load-time initialisers, builds the first scene and runs frames until the program quits.
    /// dotnet run --project player -- [--scene NAME] [--frames N] [--input FILE] [--data DIR] [program arguments]
    /// </summary>
    public static class Program
    {
        const string ChildVariable = "MEKENGINE_PLAYER";

        public static int Main(string[] p_args)
        {
            string options = Environment.GetEnvironmentVariable(ChildVariable);
            if (options == null)
                return Relaunch(p_args);

            var settings = new Dictionary<string, string>();
            foreach (string f_line in options.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = f_line.IndexOf('=');
                settings[f_line.Substring(0, eq)] = f_line.Substring(eq + 1);
            }
            InputScript input = settings.TryGetValue("input", out string script) ? InputScript.Read(script) : new InputScript();
            int frames = settings.TryGetValue("frames", out string count) ? int.Parse(count) : -1;
            Start(settings.GetValueOrDefault("data", Environment.CurrentDirectory), settings.GetValueOrDefault("scene", ShellMain.Scene));
            for (int frame = 0; frames < 0 || frame < frames; frame++)
            {
                if (!Frame(input, frame))
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Points the application at its folders (p_data is the app folder, where gamefolder.txt lives),
        /// runs the load-time initialisers and builds the first scene.
        /// </summary>
        public static void Start(string p_data, string p_scene)
        {
            string data = Path.GetFullPath(p_data);
            string dataPath = Path.Combine(data, "MekEngine_Data");
            // The shipped StreamingAssets (the game's tables) sit beside the player.
            PlayerHost.SetPaths(dataPath, Path.Combine(data, "persistent"), Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
            Directory.CreateDirectory(Application.persistentDataPath);
            PlayerHost.SetScenes(Scenes.Names, Scenes.Build);
            PlayerHost.SetPrefabs(Scenes.Prefab);
            // Unity's default ECS world with its graphics system, as the Entities package makes at start.
            Unity.Entities.World.DefaultGameObjectInjectionWorld?.Dispose();
            Unity.Entities.World.DefaultGameObjectInjectionWorld = new Unity.Entities.World("Default World");
            Unity.Entities.World.DefaultGameObjectInjectionWorld.CreateSystemManaged<Unity.Rendering.EntitiesGraphicsSystem>();
            PlayerHost.LoadFirstScene(p_scene,
                typeof(Demech2.Host).Assembly, typeof(MWImporter.MWArchive).Assembly, typeof(ShellMain).Assembly);
        }

        /// <summary>One frame with the input script's devices; false once the program has quit.</summary>
        public static bool Frame(InputScript p_input, int p_frame)
        {
            p_input.Apply(p_frame);
            return PlayerHost.RunFrame();
        }

        /// <summary>
        /// Runs this program again with only the program's own arguments on its command line, which
        /// the game reads as the process's (SimCommandLine); the player's options travel in the environment.
        /// </summary>
        static int Relaunch(string[] p_args)
        {
            var options = new List<string>();
            var info = new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = false };
            string self = Assembly.GetEntryAssembly().Location;
            if (!Path.GetFileNameWithoutExtension(Environment.ProcessPath).Equals("player", StringComparison.OrdinalIgnoreCase))
                info.ArgumentList.Add(self);
            for (int i = 0; i < p_args.Length; i++)
            {
                string name = p_args[i];
                if ((name == "--scene" || name == "--frames" || name == "--input" || name == "--data") && i + 1 < p_args.Length)
                {
                    string value = p_args[++i];
                    options.Add(name.Substring(2) + "=" + (name == "--scene" || name == "--frames" ? value : Path.GetFullPath(value)));
                }
                else
                    info.ArgumentList.Add(name);
            }
            info.Environment[ChildVariable] = string.Join("\n", options) + "\n";
            using Process child = Process.Start(info);
            child.WaitForExit();
            return child.ExitCode;
        }
    }
}
