/*
 * Test helpers that start the plug-in as the example does: Example runs the example host in its
 * own process on a root folder, and Game boots the stand-in game with Mayhem.Plugin once in this
 * process (dev tools on) and runs dev commands through the command file.
 */
using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Mayhem.Tests
{
    internal static class Example
    {
        public static string NewRoot() => Directory.CreateTempSubdirectory("mayhem-").FullName;

        /// <summary>Runs the host for at most the given frames and returns what it printed; fails
        /// when the host is still running after 30 seconds.</summary>
        public static string Run(string root, int frames)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Mayhem.Example.dll"), root, frames.ToString() })
                start.ArgumentList.Add(arg);
            using var host = Process.Start(start);
            var output = host.StandardOutput.ReadToEndAsync();
            bool ended = host.WaitForExit(30000);
            if (!ended) host.Kill();
            Assert.True(ended, "the host did not quit");
            return output.Result;
        }
    }

    internal static class Game
    {
        static readonly string root = Boot();
        static long logRead;

        static string Boot()
        {
            string dir = Example.NewRoot();
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "config", Plugin.Guid + ".cfg"), "[Dev]\nEnableDevTools = true\n");
            Paths.BepInExRootPath = dir;
            GameContent.Register();
            SceneManager.LoadScene(0, LoadSceneMode.Single);
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            return dir;
        }

        public static string Root => root;

        /// <summary>Writes the commands to the command file, runs frames until the console has taken
        /// them, and returns what the plug-in logged meanwhile.</summary>
        public static string Run(params string[] commands)
        {
            string file = Path.Combine(root, "mayhem_cmd.txt");
            File.WriteAllLines(file, commands);
            return Frames(60, () => !File.Exists(file));
        }

        /// <summary>Starts a god-mode local match where player 1 is played by hand with the given
        /// abilities, lets the slimes land, and returns player 1's slime.</summary>
        public static SlimeController HumanMatch(string abilities)
        {
            Run("god", "human 1", $"local 1 0 {abilities} Random");
            Frames(120);
            return Mayhem.Testing.TestKit.Slime(1);
        }

        /// <summary>Holds the player's first ability button down, or lets it go.</summary>
        public static void Press(int id, bool down) =>
            PlayerHandler.Get().GetPlayer(id).ForceSetInputProfile(false, false, false, down, false, false, 0, false, false, false, false);

        /// <summary>Runs at most the given frames, stopping early once done holds, and returns
        /// what the plug-in logged meanwhile.</summary>
        public static string Frames(int count, Func<bool> done = null)
        {
            for (int i = 0; i < count && (done == null || !done()); i++) EngineLoop.RunFrame(1f / 60f);
            string text = File.ReadAllText(Path.Combine(root, "LogOutput.log"));
            string added = text.Substring((int)logRead);
            logRead = text.Length;
            return added;
        }
    }
}
