/*
 * Checks what loading the plugin leaves behind: the start-up log line, the config file with its
 * default keys, Harmony patches owned by MapSelector on the five game methods it hooks, and one
 * MapSync on the selector UI's GameObject.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MapSelector.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoaderStartsThePlugin()
        {
            Assert.Contains("Map Selector 1.1.0 loaded. Press F4 ", Game.StartLog);
            string cfg = File.ReadAllText(Path.Combine(Game.Folder, "BepInEx", "config", "MapSelector.cfg"));
            foreach (var key in new[] { "SelectedMap =", "ApplyMode = EveryLevel", "ShowSelectorOnStart = True", "OpenSelector = F4", "UiScale = 1" })
                Assert.Contains(key, cfg);
            foreach (var m in new[] { AccessTools.Method(typeof(RunManager), "SetRunLevel"), AccessTools.Method(typeof(SemiFunc), "MenuActionSingleplayerGame"),
                AccessTools.Method(typeof(MenuPageLobby), "ButtonStart"), AccessTools.Method(typeof(InputManager), "KeyDown"), AccessTools.Method(typeof(SemiFunc), "UIMouseHover") })
                Assert.Contains("MapSelector", Harmony.GetPatchInfo(m).Owners);
            // Single fails if no MapSync or more than one exists.
            var sync = Resources.FindObjectsOfTypeAll<MapSync>().Single();
            Assert.Same(MapSelectorUI.Instance.gameObject, sync.gameObject);
        }
    }
}
