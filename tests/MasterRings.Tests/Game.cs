using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StandInGame;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MasterRings.Tests
{
    // The stand-in world started once for the run, in a folder of its own, as the stand-in game
    // program starts it; each test gets a fresh player in the Meadows.
    internal static class Game
    {
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "masterrings-tests-" + Environment.ProcessId);
        internal static readonly StringWriter Log = new StringWriter();
        private static bool started;

        internal static Player Player => World.LocalPlayer;

        internal static void Fresh()
        {
            if (!started)
            {
                Directory.CreateDirectory(Folder);
                Directory.SetCurrentDirectory(Folder);
                Console.SetOut(TextWriter.Synchronized(Log));
                World.Start(new string[0]);
                started = true;
            }
            World.Reset();
        }

        internal static string Do(params string[] commands) => string.Join("\n", commands.Select(World.Execute));

        internal static string Status() => World.Execute("status");

        // The line of `status` that starts with the given words.
        internal static string Line(string start) => Status().Split('\n').First(l => l.StartsWith(start, StringComparison.Ordinal));

        internal static Character Creature(string name) => Character.GetAllCharacters().Last(c => Utils.GetPrefabName(c.gameObject) == name);

        internal static GameObject Spawn(string name, Vector3 position) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), position, Quaternion.identity);

        // Runs the stand-in game program itself in a new folder and gives back all it printed.
        internal static string Play(string folder, string arguments, params string[] commands)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "StandInGame.dll") + "\" " + arguments)
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                foreach (string command in commands) { process.StandardInput.WriteLine(command); }
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
