using System.Collections.Generic;

namespace TameBond
{
    // A comma-separated list of prefab names.
    public sealed class SpeciesList
    {
        public readonly IReadOnlyList<string> Names;

        private SpeciesList(List<string> names) { Names = names; }

        // Empty and duplicate entries are dropped: config files get edited by hand and
        // a stray comma is a realistic mistake.
        public static SpeciesList Parse(string csv)
        {
            var names = new List<string>();
            foreach (var raw in (csv ?? "").Split(','))
            {
                var t = raw.Trim();
                if (t.Length > 0 && !names.Contains(t))
                    names.Add(t);
            }
            return new SpeciesList(names);
        }

        /// <summary>
        /// Returns the configured entry matching the prefab name exactly and case-sensitively, or
        /// null when the name is null, empty or not listed.
        /// </summary>
        public string Of(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            foreach (var n in Names)
                if (prefabName == n) return n;
            return null;
        }
    }

    // The YoungPrefab:Species pairs as their own config line.
    public sealed class YoungMap
    {
        private readonly Dictionary<string, string> map = new Dictionary<string, string>();

        /// <summary>
        /// A malformed entry discards every pair, including those parsed before it, so a half-read
        /// map is never used; error carries the first bad entry.
        /// </summary>
        public static YoungMap Parse(string csv, out string error)
        {
            error = null;
            var m = new YoungMap();
            foreach (var raw in (csv ?? "").Split(','))
            {
                var entry = raw.Trim();
                if (entry.Length == 0) continue;
                // An entry with a second colon splits into three parts and counts as malformed.
                var kv = entry.Split(':');
                if (kv.Length != 2 || kv[0].Trim().Length == 0 || kv[1].Trim().Length == 0)
                {
                    error = "bad young entry '" + entry + "', expected YoungPrefab:Species";
                    return new YoungMap();
                }
                // A repeated young prefab keeps its last species.
                m.map[kv[0].Trim()] = kv[1].Trim();
            }
            return m;
        }

        // Null for an unmapped prefab, so the caller can tell "not configured" from
        // "configured as nothing".
        public string SpeciesOf(string prefabName)
        {
            return prefabName != null && map.TryGetValue(prefabName, out var s) ? s : null;
        }

        public int Count => map.Count;
    }
}
