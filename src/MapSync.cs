/*
 * Publishes the local map selection as a Photon room custom property while this client is the
 * online master client, and lets any client in the room read it back. Update checks at most once
 * per second and writes only when the room's value differs from MapSelection.SelectedId.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace MapSelector
{
    /// <summary>
    /// Publishes the host's map choice to the room so a non-host can show what was picked.
    /// </summary>
    public class MapSync : MonoBehaviour
    {
        public const string RoomKey = "MapSelector.Map";

        /// <summary>
        /// Seconds until the next check. It starts at zero, so the first Update already checks.
        /// </summary>
        private float timer;

        private void Update()
        {
            // Unscaled time keeps the checks running even when the game's time scale is zero or
            // slowed.
            timer -= Time.unscaledDeltaTime;
            if (timer > 0f)
            {
                return;
            }
            timer = 1f;

            try
            {
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)
                {
                    return;
                }
                var room = PhotonNetwork.CurrentRoom;
                if (room == null)
                {
                    return;
                }

                string want = MapSelection.SelectedId;
                object current;
                // Skipping an unchanged value avoids resending the property every second. A
                // missing or non-string value counts as different and is overwritten.
                if (room.CustomProperties != null && room.CustomProperties.TryGetValue(RoomKey, out current)
                    && (current as string) == want)
                {
                    return;
                }
                var props = new Hashtable();
                props[RoomKey] = want;
                room.SetCustomProperties(props);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Room property publish failed: " + ex.Message);
            }
        }

        /// <summary>The host's selection as advertised in the room ("" means the host chose Random).</summary>
        public static bool TryGetHostChoice(out string id)
        {
            // Returns false outside a room or when the key is absent. A present non-string value
            // is reported as an empty id.
            id = null;
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null)
                {
                    return false;
                }
                object v;
                if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out v))
                {
                    return false;
                }
                id = (v as string) ?? "";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
