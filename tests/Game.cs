// Drives the host example in this process: the game world is built and the plug-in loaded once,
// as the loader does (its Harmony patches are process-wide), in a fresh game folder.
using System;
using System.IO;
using System.Linq;
using MapSelector;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapSelector.Tests
{
    public static class Game
    {
        public static readonly string Folder;
        public static readonly string StartLog;

        static Game()
        {
            Folder = Path.Combine(Path.GetTempPath(), "mapselector-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            StartLog = Capture(HostGame.Start);
        }

        static string Capture(Action a)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { a(); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        /// <summary>Runs host commands and returns all that was printed.</summary>
        public static string Do(params string[] commands) => Capture(() => { foreach (var c in commands) HostGame.Run(c); });

        /// <summary>The selector closed and settled, no room, the main menu, default settings.</summary>
        public static void Reset(string selected = "")
        {
            Do("frames 12", "room leave", "level mainmenu", "mouse 5 5", "frames 12");
            Plugin.SelectedMap.Value = selected;
            Plugin.Mode.Value = ApplyMode.EveryLevel;
            Plugin.ShowSelectorOnStart.Value = true;
            UnityEngine.Screen.width = 1920;
            UnityEngine.Screen.height = 1080;
        }

        /// <summary>The lines that the `screen` command prints.</summary>
        public static string[] Screen() => Do("screen").Split('\n').Where(l => l.StartsWith("[screen]")).ToArray();

        /// <summary>The screen line of a text, or null when it is not shown.</summary>
        public static string Text(string text) => Screen().FirstOrDefault(l => l.Contains("text \"" + text + "\""));
    }
}
