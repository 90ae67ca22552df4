// Drives the host example in this process: the game world is built and the plug-in loaded once,
// as the loader does (its Harmony patches are process-wide), in a fresh game folder.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MapSelector;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapSelector.Tests
{
    public static class Game
    {
        public static readonly string Folder;
        public static readonly string StartLog, CursorLog;

        static Game()
        {
            Folder = Path.Combine(Path.GetTempPath(), "mapselector-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            StartLog = Capture(HostGame.Start);
            // The first opening copies the game's menu cursor.
            CursorLog = Do("key F4", "key F4");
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
            Do("key Escape", "frames 12", "room leave", "level mainmenu", "mouse 5 5", "frames 12");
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

        /// <summary>The map name in the selector's footer.</summary>
        public static string Footer() => Regex.Match(Screen().Single(l => l.Contains(" SDF 46 [")), "text \"([^\"<]*)").Groups[1].Value.Trim();

        /// <summary>The screen rectangle of a screen line: x0, y0, x1, y1.</summary>
        public static float[] At(string line) => Regex.Match(line, @"\[(-?\d+),(-?\d+) (-?\d+),(-?\d+)\]").Groups.Cast<Group>().Skip(1).Select(g => float.Parse(g.Value)).ToArray();

        /// <summary>Runs commands on a second selector made now, as a fresh start of the plug-in's UI would be.</summary>
        public static string WithNewSelector(Action<MapSelectorUI> setup, params string[] commands)
        {
            Reset();
            var original = MapSelectorUI.Instance;
            var go = new GameObject("Second Selector");
            try
            {
                return Capture(() => setup(go.AddComponent<MapSelectorUI>())) + Do(commands);
            }
            finally
            {
                Do("key Escape", "frames 12");
                UnityEngine.Object.Destroy(go);
                MapSelectorUI.Instance = original;
                Do("frames 1");
            }
        }
    }
}
