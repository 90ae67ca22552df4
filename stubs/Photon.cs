// Stand-in for the networking (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): the
// client's room state, which the host example sets when it creates, joins or leaves a room,
// and room properties merged in memory. No network traffic.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Room
    {
        public string Name { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Room(string name) { Name = name; }

        /// <summary>Merges the given keys into the room's properties; a null value removes its key.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient { get; set; }
        public static bool OfflineMode { get; set; }
    }
}
