// Stand-in for the game's executable with BepInEx installed: it runs the Chainloader over a game folder, then exits.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Valheim
{
    public static class Program
    {
        /// <summary>
        /// Loads BepInEx/plugins of the game folder given, or of the one beside this program, then quits as the
        /// game does when it is closed.
        /// </summary>
        public static int Main(string[] args)
        {
            string gameRoot = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "game");
            Chainloader.Initialize(gameRoot);
            Chainloader.Start();
            Engine.RunStarts();
            Application.Quit();
            return 0;
        }
    }
}
