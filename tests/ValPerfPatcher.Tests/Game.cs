using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    /// <summary>
    /// The plug-ins, loaded once per test run as BepInEx loads them: a game folder of the tests' own, with the
    /// plug-in and the mod stand-ins in BepInEx/plugins, and the Chainloader run over it.
    /// </summary>
    public sealed class Game
    {
        public Game()
        {
            Root = NewGameFolder();
            Chainloader.Initialize(Root);
            Chainloader.Start();
            Engine.RunStarts();
        }

        public string Root { get; }

        public string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));

        /// <summary>A new game folder holding a copy of the plug-ins that the build laid out.</summary>
        public static string NewGameFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "ValPerfPatcher.Tests", Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(AppContext.BaseDirectory, "game", "BepInEx", "plugins");
            foreach (string file in Directory.GetFiles(plugins, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(root, "BepInEx", "plugins", Path.GetRelativePath(plugins, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return root;
        }

        /// <summary>
        /// Starts the host program over a game folder, as a user does, after writing the lines given into the
        /// plug-in's config file; returns the BepInEx log of that start.
        /// </summary>
        public static string RunHost(string root, params string[] configLines)
        {
            if (configLines.Length > 0)
            {
                Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
                File.WriteAllLines(ConfigFile(root), configLines);
            }
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Valheim.dll"));
            start.ArgumentList.Add(root);
            using Process host = Process.Start(start);
            var errors = host.StandardError.ReadToEndAsync();
            host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Assert.True(host.ExitCode == 0, errors.Result);
            return File.ReadAllText(Path.Combine(root, "BepInEx", "LogOutput.log"));
        }

        /// <summary>A setting of the loaded plug-in's own config file, by its key.</summary>
        public static ConfigEntryBase Setting(string key) =>
            Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Single(e => e.Key.Key == key).Value;

        public static string ConfigFile(string root) =>
            Path.Combine(root, "BepInEx", "config", "braterix.ValPerfPatcher.cfg");
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }
}
