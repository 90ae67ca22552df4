/*
 * Builds the list of selectable maps from RunManager.instance.levels and resolves level names to
 * levels and display labels. Build puts a Random entry first, then one entry per distinct
 * non-empty level name, each with a display name and its loading-screen sprites. Those sprites
 * come from up to three loading graphics. They are sorted back to front by the draw ranks that
 * LayerDrawOrder reads from the LoadingUI image hierarchy and caches in a static field.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MapSelector
{
    public static class MapCatalog
    {
        public const string RandomId = "";

        /// <summary>
        /// Draw rank indexed by slot number, set only by a successful hierarchy read.
        /// </summary>
        private static int[] cachedOrder;

        public static List<MapEntry> Build()
        {
            var maps = new List<MapEntry>();
            // The Random entry is always first and always present, even when no levels are
            // available.
            maps.Add(new MapEntry { Id = RandomId, DisplayName = "Random" });

            var rm = RunManager.instance;
            if (rm == null || rm.levels == null)
            {
                return maps;
            }

            // Level names serve as ids, so a repeated name keeps only its first level, the same
            // one FindLevel returns. Null and empty names are skipped because an empty id reads as
            // Random everywhere else.
            var seen = new HashSet<string>();
            foreach (var level in rm.levels)
            {
                if (level == null)
                {
                    continue;
                }
                string id = level.name;
                if (string.IsNullOrEmpty(id) || !seen.Add(id))
                {
                    continue;
                }
                maps.Add(new MapEntry
                {
                    Id = id,
                    Level = level,
                    DisplayName = GetDisplayName(level),
                    Layers = LoadLayers(level)
                });
            }
            return maps;
        }

        public static Level FindLevel(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            var rm = RunManager.instance;
            if (rm == null || rm.levels == null)
            {
                return null;
            }
            foreach (var level in rm.levels)
            {
                if (level != null && level.name == id)
                {
                    return level;
                }
            }
            return null;
        }

        public static string GetDisplayName(Level level)
        {
            if (level == null)
            {
                return "Random";
            }

            // Tries the localized narrative name, then NarrativeName, then the asset name. An
            // exception from localization counts as no name.
            string name = null;
            try
            {
                if (level.NarrativeNameLocalized != null)
                {
                    name = level.NarrativeNameLocalized.GetLocalizedString(null);
                }
            }
            catch (Exception)
            {
                name = null;
            }

            if (string.IsNullOrEmpty(name))
            {
                name = level.NarrativeName;
            }
            if (string.IsNullOrEmpty(name))
            {
                name = level.name ?? "Unknown";
                // Example: an asset named "Level - Arena " with no narrative names yields "Arena"
                // after prefix removal and Trim.
                const string Prefix = "Level - ";
                if (name.StartsWith(Prefix))
                {
                    name = name.Substring(Prefix.Length);
                }
            }
            return name.Trim();
        }

        public static string GetDisplayName(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return "Random";
            }
            var level = FindLevel(id);
            if (level != null)
            {
                return GetDisplayName(level);
            }
            // A saved id with no matching level still gets a readable label by stripping the same
            // prefix from the id itself.
            const string Prefix = "Level - ";
            return id.StartsWith(Prefix) ? id.Substring(Prefix.Length) : id;
        }

        // ---- Loading-screen graphics ---------------------------------------------------

        private static List<Sprite> LoadLayers(Level level)
        {
            // Each entry pairs a slot (0-2 for LoadingGraphic01-03) with its sprite. Missing or
            // failing graphics are left out, so zero to three sprites can result.
            var layers = new List<KeyValuePair<int, Sprite>>();
            TryAdd(layers, 0, level.LoadingGraphic01, level.name);
            TryAdd(layers, 1, level.LoadingGraphic02, level.name);
            TryAdd(layers, 2, level.LoadingGraphic03, level.name);

            var order = LayerDrawOrder();
            // Sorting by each slot's rank puts the backmost sprite first. With ranks {2,0,1}, the
            // order is slot 1, slot 2, slot 0.
            layers.Sort((a, b) => order[a.Key].CompareTo(order[b.Key]));

            var sprites = new List<Sprite>();
            foreach (var layer in layers)
            {
                sprites.Add(layer.Value);
            }
            return sprites;
        }

        /// <summary>
        /// Adds nothing for a null or invalid reference or a null sprite. A load exception is
        /// logged with the 1-based graphic number and level name instead of aborting Build.
        /// </summary>
        private static void TryAdd(List<KeyValuePair<int, Sprite>> layers, int slot, PrefabRef<Sprite> r, string levelName)
        {
            if (r == null)
            {
                return;
            }
            try
            {
                if (!r.IsValid())
                {
                    return;
                }
                var sprite = r.Prefab;
                if (sprite != null)
                {
                    layers.Add(new KeyValuePair<int, Sprite>(slot, sprite));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not load loading graphic " + (slot + 1) + " for " + levelName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the scene hierarchy order of the three loading images. Returns, per slot, its
        /// 0 = back, 1 = middle, 2 = front draw rank; falls back to the 01,02,03 order.
        /// </summary>
        private static int[] LayerDrawOrder()
        {
            int[] fallback = { 0, 1, 2 };
            if (cachedOrder != null)
            {
                return cachedOrder;
            }
            try
            {
                var loadingUi = LoadingUI.instance;
                // The fallback is returned without caching, so a later call can still read the
                // real order once the images exist.
                if (loadingUi == null || loadingUi.loadingGraphic01 == null
                    || loadingUi.loadingGraphic02 == null || loadingUi.loadingGraphic03 == null)
                {
                    return fallback;
                }

                var images = new Image[] { loadingUi.loadingGraphic01, loadingUi.loadingGraphic02, loadingUi.loadingGraphic03 };
                var paths = new List<int>[3];
                for (int i = 0; i < 3; i++)
                {
                    paths[i] = HierarchyPath(images[i].transform);
                }

                var order = new int[] { 0, 1, 2 };
                // Sorting gives order[rank] = slot, and the loop inverts it to result[slot] =
                // rank. Example: paths slot0 [0,3], slot1 [0,1], slot2 [0,2,5] give order {1,2,0}
                // and result {2,0,1}.
                Array.Sort(order, (a, b) => ComparePaths(paths[a], paths[b]));

                var result = new int[3];
                for (int rank = 0; rank < 3; rank++)
                {
                    result[order[rank]] = rank;  // order[rank] is the slot painted at this rank
                }
                cachedOrder = result;
                return result;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns sibling indexes from the root down to t. For example, [1,0,2] is the third child
        /// of the first child of root object 1.
        /// </summary>
        private static List<int> HierarchyPath(Transform t)
        {
            var path = new List<int>();
            while (t != null)
            {
                path.Insert(0, t.GetSiblingIndex());
                t = t.parent;
            }
            return path;
        }

        /// <summary>
        /// Compares paths lexicographically, and an ancestor (a prefix) sorts before its
        /// descendants. In Unity UI, hierarchy order is draw order, so earlier paths are painted
        /// behind later ones.
        /// </summary>
        private static int ComparePaths(List<int> a, List<int> b)
        {
            int common = Math.Min(a.Count, b.Count);
            for (int i = 0; i < common; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }
            return a.Count.CompareTo(b.Count);
        }
    }
}
