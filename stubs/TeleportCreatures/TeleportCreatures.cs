// Stand-in for the TeleportCreatures mod: its plugin, its own creature policy (tamed creatures
// follow, wild ones stay), and the portal step that asks the policy for each creature near the
// player and says which follow.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TeleportCreatures
{
    [BepInPlugin("odinplus.TeleportCreatures", "TeleportCreatures", "1.4.2")]
    public class TeleportCreaturesPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            new Harmony("odinplus.TeleportCreatures").PatchAll(typeof(TeleportCreaturesPlugin).Assembly);
        }
    }

    public class PortalContext { }

    public class EffectiveCreaturePolicy
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAllowed(string prefabName, bool isTamed, bool isBoss, bool isDead, PortalContext context) =>
            isTamed && !isBoss && !isDead;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class PortalStep
    {
        private const float Range = 10f;

        private static void Prefix(Player __instance, Vector3 pos)
        {
            var context = new PortalContext();
            var policy = new EffectiveCreaturePolicy();
            var any = false;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == __instance || Vector3.Distance(c.transform.position, __instance.transform.position) > Range) continue;
                any = true;
                var follows = policy.IsAllowed(Utils.GetPrefabName(c.gameObject), c.IsTamed(), c.IsBoss(), c.IsDead(), context);
                TeleportCreaturesPlugin.Log.LogInfo($"{c.m_name} at {c.transform.position} {(follows ? "follows" : "stays")}");
            }
            if (!any) TeleportCreaturesPlugin.Log.LogInfo("no creature near the portal");
        }
    }
}
