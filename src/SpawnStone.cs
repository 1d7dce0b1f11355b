/*
 * Makes a Vegvisir usable as a bond stone through the alternate use key. The interact prefix runs
 * Unlock.Perform with no species when the feature is on and the stone qualifies, and the hover
 * postfix adds the matching hint. SpawnStone.Is decides which Vegvisirs qualify, either every one
 * or only those near the spawn temple icon.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace TameBond
{
    [HarmonyPatch(typeof(Vegvisir), "Interact")]
    internal static class VegvisirInteract
    {
        private static bool Prefix(Vegvisir __instance, Humanoid character, bool hold, bool alt)
        {
            // A plain use, a held use, a disabled feature or a non-player user leaves the vanilla
            // Vegvisir interaction to run.
            if (!alt || hold || !Plugin.VegvisirEnabled.Value || !(character is Player player))
                return true;
            if (!SpawnStone.Is(__instance))
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tamebond_not_spawn"));
                // Returning false here blocks the vanilla interaction even for a refused stone,
                // and the player is told why.
                return false;
            }
            Unlock.Perform(player, __instance.transform.position, Plugin.VegvisirSacrifice.Value, null);
            return false;
        }
    }

    [HarmonyPatch(typeof(Vegvisir), "GetHoverText")]
    internal static class VegvisirHover
    {
        private static void Postfix(Vegvisir __instance, ref string __result)
        {
            if (!Plugin.VegvisirEnabled.Value || !SpawnStone.Is(__instance)) return;
            __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $tamebond_use" +
                (Plugin.VegvisirSacrifice.Value ? "\n<color=orange>$tamebond_takes_life</color>" : "") +
                Unlock.BondedLine(Player.m_localPlayer));
        }
    }

    // Tells whether a Vegvisir stands at the spawn temple. The icon dictionary is
    // reused between lookups.
    internal static class SpawnStone
    {
        private static readonly Dictionary<Vector3, string> icons = new Dictionary<Vector3, string>();

        internal static bool Is(Vegvisir v)
        {
            // With the spawn-only setting off, any Vegvisir qualifies and the zone lookup is
            // skipped.
            if (!Plugin.VegvisirSpawnOnly.Value) return true;
            if (ZoneSystem.instance == null) return false;
            icons.Clear();
            ZoneSystem.instance.GetLocationIcons(icons);
            foreach (var kv in icons)
                if (kv.Value == "StartTemple" && Vector3.Distance(kv.Key, v.transform.position) <= Plugin.SpawnDistance.Value)
                    return true;
            return false;
        }
    }
}
