// A map the host can pick, or the random choice.
using System.Collections.Generic;
using UnityEngine;

namespace MapSelector
{
    public class MapEntry
    {
        public string Id;              // e.g. "Level - Manor"
        public string DisplayName;     // e.g. "Manor"
        /// <summary>
        /// Random is marked only by Level being null.
        /// </summary>
        public bool IsRandom => Level == null;
        public Level Level;            // Null for random
        /// <summary>
        /// Layers is never null on a new entry and may be empty.
        /// </summary>
        public List<Sprite> Layers = new List<Sprite>(); // layer sprites
    }
}
