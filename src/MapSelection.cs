using System;
using UnityEngine;

namespace MapSelector
{
    /// <summary>
    /// Reads and writes what the user picked on the menu. The value lives in Plugin.SelectedMap.
    /// </summary>
    public static class MapSelection
    {
        public static string SelectedId
        {
            // A null stored value reads as "", which means Random.
            get { return Plugin.SelectedMap.Value ?? ""; }
            set
            {
                string next = value ?? "";
                // When the value has not changed, the method returns early and skips the config
                // save and the log line.
                if (Plugin.SelectedMap.Value == next)
                {
                    return;
                }
                Plugin.SelectedMap.Value = next;
                // Make it durable immediately; a crash must not lose the choice.
                Plugin.Instance.Config.Save();
                Plugin.Log.LogInfo("Selected map: " + (next.Length == 0 ? "Random" : next));
            }
        }

        public static bool IsRandom
        {
            get { return string.IsNullOrEmpty(SelectedId); }
        }

        /// <summary>
        /// Returns the level to run now, or null to let the game randomise
        /// (selection empty, consumed, or unresolvable).
        /// </summary>
        public static Level ResolveForRunLevel(RunManager rm)
        {
            string id = SelectedId;
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // In FirstLevelOnly mode, the choice only applies until the first level has been
            // completed.
            if (Plugin.Mode.Value == ApplyMode.FirstLevelOnly && rm.levelsCompleted > 0)
            {
                return null;
            }
            var level = MapCatalog.FindLevel(id);
            // The saved choice is not cleared here, so the warning and the toast come back on
            // every later resolve.
            if (level == null)
            {
                Plugin.Log.LogWarning("Selected map '" + id + "' is not in RunManager.levels; using a random map instead.");
                MapSelectorUI.Toast("Map \"" + MapCatalog.GetDisplayName(id) + "\" is unavailable - using a random map.");
                return null;
            }
            return level;
        }
    }
}
