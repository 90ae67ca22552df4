/*
 * Exercises the selector screen through the harness. It covers when the hotkey opens it, how
 * keyboard, gamepad and mouse move over the card grid and confirm, and how the choice is saved to
 * the config and survives a restart in a separate Host process. It also checks how the card list,
 * art and names come from the game's levels, and how toasts, level changes, window width and UI
 * scale affect the layout. Screen() returns one line per drawn element with its bounds, which At
 * turns into numbers that most checks compare.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using Xunit;
using static MapSelector.Tests.Game;

namespace MapSelector.Tests
{
    // Card centres at 1920x1080 (4 columns of 408): row 0 at y 693, x 294, 738, 1182, 1626;
    // the short row 1 at y 377, x 516, 960, 1404. Cards: Random, Manor, Harbor, Lab, Mines, Museum, Arena.
    public class SelectorTests
    {
        /// <summary>
        /// The selector counts as open while its title text is on screen.
        /// </summary>
        static bool Open() => Text("SELECT MAP") != null;

        [Fact]
        public void HotkeyOpensTheSelectorInMenusOnly()
        {
            Reset();
            Assert.Contains("Map Selector opened (Browse, Single Player, 6 maps).", Do("key F4"));
            var screen = Screen();
            string[] texts = { "SELECT MAP", "Single Player  |  Choose the map for this run", "Applies to every level of the run", "RANDOM", "OLD MANOR", "SELECTED MAP", "<color=#FFA51F>ARROWS / WASD" };
            // Finds the first screen line for each expected text; -1 marks a missing text, which
            // the next assert rejects.
            var at = texts.Select(t => Array.FindIndex(screen, l => l.Contains("text \"" + t))).ToArray();
            Assert.DoesNotContain(-1, at);
            // RANDOM is drawn after every map card, yet its left edge lies left of OLD MANOR's, so
            // Random takes the first grid position.
            Assert.True(At(screen[at[3]])[0] < At(screen[at[4]])[0], "Random is the first card");
            Assert.Equal("Random", Footer());
            Do("key F4");
            Assert.False(Open());
            // Each way of closing is tried after twelve frames of settling; the click at 1396,82
            // hits a control that closes the selector.
            foreach (var close in new[] { "key Escape", "key Backspace", "click 1396 82" })
            {
                Do("frames 12", "key F4");
                Assert.True(Open());
                Do(close);
                Assert.False(Open());
            }
            foreach (var level in new[] { "lobbymenu", "lobby", "shop", "splash", "Level - Lab" })
            {
                Do("level " + level, "frames 12", "key F4");
                // The hotkey opens the selector in lobbymenu, lobby and shop, but not in splash or
                // a gameplay level.
                Assert.Equal(level != "splash" && level != "Level - Lab", Open());
                Do("key Escape", "frames 12");
            }
        }

        [Fact]
        public void KeyboardAndGamepadMoveAndConfirm()
        {
            Reset();
            Assert.Contains("sound: hover", Do("key F4", "key RightArrow"));
            Assert.Equal("Old Manor", Footer());
            Do("key S");
            Assert.Equal("Museum", Footer());
            Do("pad up");
            Assert.Equal("Old Manor", Footer());
            // A held stick moves once right away and then repeats: after 20 more frames it is
            // still on Harbor, and by 30 frames it has stepped to Lab.
            Do("pad stick 1 0");
            Assert.Equal("Rusty Harbor", Footer());
            Do("frames 20");
            Assert.Equal("Rusty Harbor", Footer());
            Do("frames 10", "pad stick 0 0");
            Assert.Equal("Lab", Footer());
            var confirm = Do("pad south");
            Assert.Contains("sound: confirm", confirm);
            Assert.Contains("Selected map: Level - Lab", confirm);
            // Reopening starts on the confirmed Lab; LeftArrow moves off it, and pad east backs
            // out without saving, so the saved map stays Lab.
            Do("frames 12", "key F4", "key LeftArrow");
            var back = Do("pad east");
            Assert.Contains("sound: deny", back);
            Assert.DoesNotContain("Selected map", back);
            Assert.False(Open());
            Assert.Equal("Level - Lab", Plugin.SelectedMap.Value);
        }

        [Fact]
        public void MovingStopsAtTheGridsEdges()
        {
            Reset();
            Do("key F4", "key UpArrow", "key LeftArrow");
            Assert.Equal("Random", Footer());
            // Three steps right from Random reach Lab, the last card of row 0; column 3 has no
            // card below it, so down lands on Arena, the last card of the short row.
            Do("key D", "key D", "key D", "key DownArrow");
            Assert.Equal("Arena", Footer());   // down into the short last row goes to its last card
            Do("key DownArrow", "key RightArrow");
            Assert.Equal("Arena", Footer());   // no wrap
            // Left from Arena reaches Museum, and down from the bottom row does not move.
            Do("key LeftArrow", "key DownArrow");
            Assert.Equal("Museum", Footer());
            // Up from Museum in column 1 reaches Manor, a second up does not move, and two steps
            // right reach Lab.
            Do("key UpArrow", "key UpArrow", "key RightArrow", "key RightArrow");
            Assert.Equal("Lab", Footer());
            Do("key RightArrow");
            Assert.Equal("Mines", Footer());   // the end of a row continues on the next
        }

        [Fact]
        public void MouseHoversClicksAndConfirms()
        {
            Reset();
            Do("key F4");
            // 738,693 is Old Manor's card centre from the table above; hovering plays a sound and
            // gives its label a different colour from the unhovered LAB.
            Assert.Contains("sound: hover", Do("mouse 738 693"));
            Assert.Contains("#F5F5F5FF", Text("OLD MANOR"));
            Assert.Contains("#9E9EA8FF", Text("LAB"));
            // The first click only selects the card; a second click on the selected card confirms
            // it and closes the selector.
            Do("click 738 693");
            Assert.Equal("Old Manor", Footer());
            Assert.Contains("Selected map: Level - Manor", Do("click 738 693"));
            Assert.False(Open());
            // 1626,693 is Lab; with 30 frames between the two clicks the selector stays open, and
            // the control at 1680,82 then confirms Lab.
            Do("frames 12", "key F4", "click 1626 693", "frames 30", "click 1626 693");
            Assert.True(Open());
            Assert.Contains("Selected map: Level - Lab", Do("click 1680 82"));
        }

        [Fact]
        public void ConfirmedChoiceIsSavedAndShownActiveAfterARestart()
        {
            Reset();
            var log = Do("key F4", "key RightArrow", "key RightArrow", "key Enter");
            Assert.Contains("Selected map: Level - Harbor", log);
            Assert.Contains("[toast] Map set to: Rusty Harbor", log);
            Assert.Contains("SelectedMap = Level - Harbor", File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "MapSelector.cfg")));
            Do("frames 12", "key F4");
            Assert.Equal("Rusty Harbor", Footer());
            AssertActiveOn("RUSTY HARBOR", Screen());

            // A second process runs Host.dll in the same folder, so only the saved config can
            // carry the choice across; its stdin takes the commands and its stdout returns the
            // screen dump.
            var host = new System.Diagnostics.ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
            {
                WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using var p = System.Diagnostics.Process.Start(host);
            p.StandardInput.Write("key F4\nscreen\nquit\n");
            // Closing stdin ends the input after quit, so the process exits and ReadToEnd returns
            // all of its output.
            p.StandardInput.Close();
            AssertActiveOn("RUSTY HARBOR", p.StandardOutput.ReadToEnd().Split('\n'));
            p.WaitForExit();
        }

        static void AssertActiveOn(string label, string[] screen)
        {
            float[] tag = At(screen.Single(l => l.Contains("text \"ACTIVE\""))), card = At(screen.Single(l => l.Contains("text \"" + label + "\"")));
            // The ACTIVE tag must start at the card label's left edge or up to 30 pixels to its
            // right.
            Assert.InRange(tag[0], card[0], card[0] + 30);
        }

        [Fact]
        public void SavedMapThatTheGameLacksOpensOnRandomWithANote()
        {
            Reset("Level - Gone");
            Do("key F4");
            Assert.NotNull(Text("Your saved map \"Gone\" is not installed - Random is selected"));
            Assert.Equal("Random", Footer());
        }

        [Fact]
        public void MapListComesFromTheGamesLevels()
        {
            Reset();
            var log = Do("key F4");
            Assert.Contains("Could not load loading graphic 2 for Level - Harbor: asset bundle 'harbor_loading_02' is missing", log);
            var screen = Screen();
            // Card labels are the lines drawn at size 25.3; the order is draw order, with Random
            // last.
            var labels = screen.Where(l => l.Contains(" 25.3 [")).Select(l => l.Split('"')[1]).ToArray();
            Assert.Equal(new[] { "OLD MANOR", "RUSTY HARBOR", "LAB", "MINES", "MUSEUM", "ARENA", "RANDOM" }, labels);
            var layers = screen.Where(l => l.Contains("image sprite Manor")).ToArray();
            // Manor's three loading graphics are stacked in the order 02, 03, 01 and share the
            // same bounds; characters 22 to 29 of each line hold the sprite name.
            Assert.Equal(new[] { "Manor 02", "Manor 03", "Manor 01" }, layers.Select(l => l.Substring(22, 8)));
            Assert.All(layers, l => Assert.Equal(new float[] { 539, 611, 937, 835 }, At(l)));
            // Harbor shows only graphic 01, because the missing bundle for graphic 2 is logged and
            // skipped.
            Assert.Single(screen, l => l.Contains("image sprite Harbor 01"));
            Assert.Contains(screen, l => l.Contains("text \"LAB\" GameFont SDF 40"));
        }

        [Fact]
        public void DisplayNameFallsBackWhenTheLocalizedNameFails()
        {
            Reset();
            // With the fr locale the localized name fails, so the label falls back to HARBOR from
            // the level name instead of RUSTY HARBOR.
            LocalizedString.SelectedLocale = "fr";
            try
            {
                Do("key F4");
                Assert.NotNull(Text("HARBOR"));
                Assert.Null(Text("RUSTY HARBOR"));
            }
            finally { LocalizedString.SelectedLocale = "en"; }
        }

        [Fact]
        public void ToastsFadeAndALevelChangeClosesTheSelector()
        {
            Reset();
            // 179 frames after the confirm the toast is still fully opaque; 15 frames later its
            // alpha has dropped, and 20 more remove it.
            Do("key F4", "key RightArrow", "key Enter", "frames 179");
            Assert.EndsWith("FF  (Text)", Text("Map set to: Old Manor"));
            Do("frames 15");
            Assert.DoesNotContain("FF  (Text)", Text("Map set to: Old Manor"));
            Do("frames 20");
            Assert.Null(Text("Map set to: Old Manor"));

            Do("frames 12", "key F4", "key RightArrow");
            // A level change while the selector is open closes it without confirming the
            // highlighted card.
            var log = Do("level lobby");
            Assert.False(Open());
            Assert.DoesNotContain("Selected map", log);

            // A toast raised on a new selector before its canvas exists is kept and appears after
            // one frame.
            var queued = WithNewSelector(ui => MapSelectorUI.Toast("Before the canvas"), "frames 1", "screen");
            Assert.Contains("text \"Before the canvas\"", queued);
        }

        [Fact]
        public void GridFitsTheScreenAndScrolls()
        {
            Reset();
            Do("key F4");
            // Card labels grouped by their y position divided by 50 and rounded give the rows: 4
            // cards, then 3.
            var rows = Screen().Where(l => l.Contains(" 25.3 [")).Select(At).GroupBy(r => Math.Round(r[1] / 50)).ToArray();
            Assert.Equal(new[] { 4, 3 }, rows.Select(r => r.Count()));
            // The short row is centred, so its first label starts at 312, which is the centre 516
            // minus half of the 408 column width.
            Assert.Equal(312, rows[1].Min(r => r[0]));      // the short row is centred
            Assert.Contains(Screen(), l => l.Contains("text \"SELECT MAP\" GameFont SDF 72"));

            UnityEngine.Screen.width = 800;                 // a narrow window: 2 columns at the minimum width, scrolling
            Do("frames 30");
            float top = At(Text("RANDOM"))[1];
            Do("scroll -1");
            // One scroll step of -1 raises the cards by 90 pixels.
            Assert.Equal(top + 90, At(Text("RANDOM"))[1]);
            Do("key S", "key S", "key S");
            float[] arena = At(Text("ARENA"));
            Assert.Equal("Arena", Footer());
            Assert.InRange(arena[1], 190, 880);             // kept inside the grid area
            Do("key Escape", "frames 12");
            UnityEngine.Screen.width = 1920;

            Plugin.UiScale.Value = 1.25f;
            try
            {
                var big = WithNewSelector(ui => ui.OpenForStart("Single Player", null), "screen");
                float[] title = At(big.Split('\n').First(l => l.Contains("text \"SELECT MAP\"")));
                // At UI scale 1.25 the title is about 105 pixels tall.
                Assert.InRange(title[3] - title[1], 104, 106);
            }
            finally { Plugin.UiScale.Value = 1f; }
        }
    }
}
