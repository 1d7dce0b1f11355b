using System;
using System.Collections.Generic;

namespace TameBond
{
    // The unlock state for one world. Pure logic over a key/value store so it can be
    // unit-tested without BepInEx or Valheim.
    public static class BondStore
    {
        public const string KeyPrefix = "melnelin.TameBond.";

        /// <summary>
        /// The world name is appended as-is, so each world gets its own key in the same store.
        /// </summary>
        public static string Key(string world) { return KeyPrefix + world; }

        // A missing key is a valid state: nothing bonded yet.
        public static List<string> Read(IDictionary<string, string> data, string world)
        {
            var names = new List<string>();
            if (data != null && data.TryGetValue(Key(world), out var raw))
            {
                // Empty and repeated names in stored data are dropped here too, so a stray comma
                // in a saved value does no harm.
                foreach (var n in raw.Split(','))
                    if (n.Length > 0 && !names.Contains(n))
                        names.Add(n);
            }
            return names;
        }

        public static bool Has(IDictionary<string, string> data, string world, string species)
        {
            return Read(data, world).Contains(species);
        }

        // Returns false when the species was already unlocked, so the caller can tell
        // the player it was a duplicate instead of a discovery.
        public static bool Add(IDictionary<string, string> data, string world, string species)
        {
            var names = Read(data, world);
            if (names.Contains(species)) return false;
            names.Add(species);
            // Rewrites the whole list, creating the key on the first unlock; data must be non-null
            // here, unlike in Read.
            data[Key(world)] = string.Join(",", names);
            return true;
        }
    }
}
