using System.Collections.Generic;
using UnityEngine;

namespace TameBond
{
    /// <summary>
    /// The bonding itself, shared by the bond stone and the Vegvisir: gather the nearby tames,
    /// record each species in the player's CustomData, and optionally take their lives.
    /// </summary>
    internal static class Unlock
    {
        /// Nearest tame per listed species within the radius; the young never bond.
        internal static Dictionary<string, Character> SpeciesNear(Vector3 point, float radius, string only = null)
        {
            // Keyed by species, so at most one animal per kind bonds or dies in a single use.
            var result = new Dictionary<string, Character>();
            foreach (var c in Character.GetAllCharacters())
            {
                // Dead tames are skipped, so an animal already killed by a sacrifice cannot bond
                // again.
                if (c == null || !c.IsTamed() || c.IsDead()) continue;
                var d = Vector3.Distance(c.transform.position, point);
                if (d > radius) continue;
                // Young map to no species here, because Species.Of is only given the listed adult
                // prefab names.
                var species = Plugin.Species.Of(Utils.GetPrefabName(c.gameObject));
                if (species == null) continue;
                if (only != null && species != only) continue;
                // Keeps the closer animal; for example, a wolf at 3 m replaces one at 7 m.
                if (!result.TryGetValue(species, out var held) ||
                    d < Vector3.Distance(held.transform.position, point)) result[species] = c;
            }
            return result;
        }

        /// <summary>Bonds the player with each listed species near the point and tells them the outcome.</summary>
        internal static void Perform(Player player, Vector3 point, bool sacrifice, string only = null)
        {
            var world = Plugin.WorldKey();
            // Without a world name there is nowhere to keep the bond, so nothing is gathered or
            // killed.
            if (world == null) { Say(player, "$tamebond_no_world"); return; }
            var near = SpeciesNear(point, Plugin.UnlockRadius.Value, only);
            if (near.Count == 0) { Say(player, "$tamebond_none"); return; }

            var bonded = new List<string>();
            var already = new List<string>();
            foreach (var kv in near)
            {
                // Add returns false when the bond is already held; that animal is then spared even
                // if sacrifice is on.
                if (!BondStore.Add(player.m_customData, world, kv.Key))
                {
                    already.Add(kv.Value.m_name);
                    continue;
                }
                bonded.Add(kv.Value.m_name);
                // Only animals whose bond was newly recorded are sacrificed.
                if (sacrifice) Kill(kv.Value);
            }

            if (bonded.Count > 0)
            {
                Say(player, "$tamebond_bonded " + string.Join(", ", bonded) +
                    (sacrifice ? "; $tamebond_given" : ""));
                Plugin.Log.LogInfo($"bonded {player.GetPlayerName()} in {world} with " +
                    string.Join(",", bonded) + (sacrifice ? ", sacrificed" : ""));
            }
            else Say(player, "$tamebond_already " + string.Join(", ", already));
        }

        /// <summary>
        /// Fails silently when the animal has no valid network view.
        /// </summary>
        private static void Kill(Character c)
        {
            var zn = c.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;
            // Health is network-synced, so the kill only holds when this client owns the object.
            if (!zn.IsOwner()) zn.ClaimOwnership();
            c.SetHealth(0f);
        }

        /// <summary>Young pass only when YoungTravel is on and their species' bond is held; species not
        /// in the list follow the Unlisted rule, and a listed species passes only once its bond is held.</summary>
        internal static bool Allows(Player player, string prefabName)
        {
            var young = Plugin.Young.SpeciesOf(prefabName);
            // Young are refused before any bond check when YoungTravel is off.
            if (young != null && !Plugin.YoungTravel.Value) return false;
            // A young animal is judged by its adult species' bond.
            var species = young ?? Plugin.Species.Of(prefabName);
            // Unlisted species never need a bond; the setting alone decides.
            if (species == null) return Plugin.Unlisted.Value == Plugin.UnlistedRule.Free;
            var world = Plugin.WorldKey();
            // Outside a world no bond can be held, so listed species are refused.
            return world != null && BondStore.Has(player.m_customData, world, species);
        }

        /// <summary>What the player holds on this world, as hover text.</summary>
        internal static string BondedLine(Player player)
        {
            var world = Plugin.WorldKey();
            // An empty string adds nothing to the hover text when there is no player, no world or
            // no bond.
            if (player == null || world == null) return "";
            var held = BondStore.Read(player.m_customData, world);
            return held.Count == 0 ? "" : "\n$tamebond_bonded_here: " + string.Join(", ", held);
        }

        private static void Say(Player player, string text) =>
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(text));
    }
}
