/*
 * Checks how the chosen map is shared through the Photon room property MapSelector.Map. Only the
 * master client of an online room writes it, at most once a second, and clients show it read-only
 * in the selector. Tests switch roles with the harness's room commands and write the property
 * directly to check how missing, unknown and non-string values are read.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Xunit;
using static MapSelector.Tests.Game;

namespace MapSelector.Tests
{
    public class RoomTests
    {
        const string Key = "MapSelector.Map";

        [Fact]
        public void HostPublishesItsChoiceAtMostOnceASecond()
        {
            Reset("Level - Manor");
            string seen = Do("room host");
            // Polls one frame at a time; the first publish must arrive within 61 frames, which the
            // test takes as a second.
            for (int n = 0; !seen.Contains("[room] MapSelector.Map = Level - Manor"); n++)
            {
                Assert.True(n < 61, "published within a second");
                seen = Do("frames 1");
            }
            // Clearing the choice is not published at once: nothing appears for 58 frames, then an
            // empty value is written within the next 4, which fits the once-a-second limit.
            Plugin.SelectedMap.Value = "";
            Assert.DoesNotContain("[room]", Do("frames 58"));
            Assert.Contains("[room] MapSelector.Map = " + System.Environment.NewLine, Do("frames 4"));

            // An equal value stays as it is; a value that is not a string is replaced.
            Plugin.SelectedMap.Value = "Level - Lab";
            // A separate string instance equal to the choice; Assert.Same then shows the publisher
            // compared by value and left the object in place.
            string same = new string("Level - Lab".ToCharArray());
            PhotonNetwork.CurrentRoom.CustomProperties[Key] = same;
            Do("frames 61");
            Assert.Same(same, PhotonNetwork.CurrentRoom.CustomProperties[Key]);
            PhotonNetwork.CurrentRoom.CustomProperties[Key] = 5;
            Do("frames 61");
            Assert.Equal("Level - Lab", PhotonNetwork.CurrentRoom.CustomProperties[Key]);
        }

        [Fact]
        public void OnlyTheMasterOfAnOnlineRoomPublishes()
        {
            Reset("Level - Manor");
            Do("room client", "frames 61");
            Assert.Null(PhotonNetwork.CurrentRoom.CustomProperties[Key]);
            Do("room host");
            // The client is still master, but in offline mode nothing is published.
            PhotonNetwork.OfflineMode = true;
            Do("frames 61");
            Assert.Null(PhotonNetwork.CurrentRoom.CustomProperties[Key]);
        }

        [Fact]
        public void ClientSeesTheHostsChoiceReadOnly()
        {
            Reset("Level - Lab");
            // The client's own saved choice is Lab and the host's is Manor, so a footer reading
            // Old Manor shows that the host's value is displayed.
            Do("room client", "roomset MapSelector.Map Level - Manor", "level lobby", "key F4");
            Assert.NotNull(Text("Multiplayer - Client  |  Only the host can choose the map"));
            Assert.NotNull(Text("Showing the host's choice"));
            Assert.NotNull(Text("HOST'S MAP"));
            Assert.Equal("Old Manor", Footer());
            Do("roomset MapSelector.Map Level - Mines");
            Assert.Equal("Mines", Footer());
            // Moving and confirming as a client leaves the client's saved choice unchanged.
            Do("key RightArrow", "key Enter");
            Assert.Equal("Level - Lab", Plugin.SelectedMap.Value);

            // Clearing the property makes the selector report a host without the plugin.
            Do("frames 12", "roomset MapSelector.Map", "key F4");
            Assert.NotNull(Text("The host is not using Map Selector - the map will be random"));
            // A map name the client does not have is shown as Random.
            Do("roomset MapSelector.Map Level - Gone");
            Assert.Equal("Random", Footer());
            Do("roomset MapSelector.Map Level - Mines");
            PhotonNetwork.CurrentRoom.CustomProperties[Key] = 5;   // not a string: read as Random
            // One frame is enough for the open selector to pick up the changed property.
            Do("frames 1");
            Assert.Equal("Random", Footer());
        }

        [Fact]
        public void ClientsStartIsRefused()
        {
            Reset();
            // In a client's room the start is refused with the dud sound, the START GAME button
            // stays, and no run starts after the confirm is released.
            var log = Do("room client", "singleplayer", "key Enter");
            Assert.Contains("sound: dud", log);
            Assert.NotNull(Text("START GAME"));
            Assert.DoesNotContain("run started", Do("frames 12"));
        }

        [Fact]
        public void EditingRightsFollowTheHostWhileOpen()
        {
            Reset();
            Do("room client", "level lobby", "key F4");
            Assert.NotNull(Text("HOST'S MAP"));
            // Becoming master while the selector is open switches it to the host's editable view
            // within one frame.
            PhotonNetwork.IsMasterClient = true;
            Do("frames 1");
            Assert.NotNull(Text("Multiplayer - Host  |  Every player will be sent to this map"));
            Assert.NotNull(Text("SELECTED MAP"));
        }
    }
}
