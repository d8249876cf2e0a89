using System;
using System.IO;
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
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }
}
