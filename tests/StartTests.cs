/*
 * Checks how the plugin steps into starting a run. Single player and a hosting lobby open the
 * selector before the run starts, while clients and hosts with a joining player start without it.
 * The selected map replaces the game's next level unless it is Random or missing, or when the mode
 * forces only the first level. The harness's log lines show where runs start and which level was
 * forced.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static MapSelector.Tests.Game;

namespace MapSelector.Tests
{
    public class StartTests
    {
        [Fact]
        public void SinglePlayerStartAsksForTheMapFirst()
        {
            Reset("Level - Mines");
            // The run does not start on the confirm itself; twelve frames later it goes ahead with
            // the saved Mines forced.
            var log = Do("singleplayer", "key Enter");
            Assert.Contains("Map Selector opened (Start, Single Player, 6 maps).", log);
            Assert.DoesNotContain("run started", log);     // the start waits until the confirm input is released
            log = Do("frames 12");
            Assert.Contains("next level forced to Level - Mines (Mines)", log);
            Assert.Contains("Single-player (save save 1) run started in Level - Mines", log);
            Assert.DoesNotContain("opened", log);          // the bypassed start does not ask again

            Reset();
            Do("singleplayer");
            Assert.NotNull(Text("START GAME"));
            log = Do("key Escape", "frames 12");
            Assert.DoesNotContain("run started", log);
            // Escape cancels the start entirely, and the game stays in the main menu level.
            Assert.Equal("Level - Main Menu", RunManager.instance.levelCurrent.name);

            // With this option off, Single Player starts at once without the selector.
            Plugin.ShowSelectorOnStart.Value = false;
            log = Do("singleplayer");
            Assert.DoesNotContain("opened", log);
            Assert.Contains("run started", log);
        }

        [Fact]
        public void LobbyStartAsksTheHostOnly()
        {
            Reset();
            var log = Do("room host", "level lobby", "lobbystart");
            Assert.Contains("Map Selector opened (Start, Multiplayer - Host, 6 maps).", log);
            Assert.NotNull(Text("START"));
            // Right moves from Random to Manor, so the run starts in Manor.
            log = Do("key RightArrow", "key Enter", "frames 12");
            Assert.Contains("Multiplayer run started in Level - Manor", log);

            Reset();
            log = Do("room client", "level lobby", "lobbystart");
            Assert.DoesNotContain("opened", log);
            Assert.Contains("Multiplayer run started", log);

            Reset();
            Do("room host", "level lobby");
            // Setting the private joiningPlayer flag by reflection makes the host's start bypass
            // the selector.
            AccessTools.Field(typeof(MenuPageLobby), "joiningPlayer").SetValue(Resources.FindObjectsOfTypeAll<MenuPageLobby>().Single(), true);
            log = Do("lobbystart");
            Assert.DoesNotContain("opened", log);
            Assert.Contains("Multiplayer (a player joining) run started", log);
        }

        [Fact]
        public void LobbyGoneBeforeTheConfirmCancelsTheStart()
        {
            Reset();
            // Leaving the room while the start selector is open makes the confirm cancel with a
            // toast instead of starting.
            var log = Do("room host", "level lobby", "lobbystart", "room leave", "key Enter", "frames 12");
            Assert.Contains("[toast] The lobby closed - start was cancelled.", log);
            Assert.DoesNotContain("run started", log);
        }

        [Fact]
        public void SelectedMapReplacesTheGamesPick()
        {
            Reset("Level - Lab");
            var log = Do("level next");
            Assert.Contains("next level forced to Level - Lab (Lab)", log);
            Assert.Contains("entered Level - Lab", log);

            Reset("Level - Lab");
            // As a client, the game's own pick is kept.
            Do("room client");
            Assert.DoesNotContain("forced", Do("level next"));
        }

        [Fact]
        public void FirstLevelOnlyForcesUntilALevelIsCompleted()
        {
            Reset("Level - Lab");
            Plugin.Mode.Value = ApplyMode.FirstLevelOnly;
            Plugin.ShowSelectorOnStart.Value = false;
            // In FirstLevelOnly mode the first level is forced and the next one is not.
            Assert.Contains("forced to Level - Lab", Do("singleplayer"));
            Assert.DoesNotContain("forced", Do("level next"));
        }

        [Fact]
        public void RandomAndMissingMapsKeepTheGamesPick()
        {
            Reset();
            Assert.DoesNotContain("forced", Do("level next"));

            Reset("Level - Gone");
            var log = Do("level next");
            // An unknown saved map falls back to a random level from the game's list, with a log
            // line and a toast.
            Assert.Contains("Selected map 'Level - Gone' is not in RunManager.levels; using a random map instead.", log);
            Assert.Contains("[toast] Map \"Gone\" is unavailable - using a random map.", log);
            Assert.Matches(new Regex("entered Level - (Manor|Harbor|Lab|Mines|Museum|Arena)"), log);
        }
    }
}
