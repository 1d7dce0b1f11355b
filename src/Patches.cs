/*
 * Hooks game and optional mod methods with Harmony to enforce bond rules. PlaceBondStone stops a
 * bond stone from being placed when StonePiece.PlacementRefusal gives a reason, and shows that
 * reason. TeleportCreaturesGate finds an IsAllowed method in the TeleportCreatures mod by
 * reflection and, through a postfix, turns an allowed tamed creature into a refusal when
 * Unlock.Allows says no.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TameBond
{
    // Refuses placing a bond stone where the placement policy forbids it and tells
    // the player why.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class PlaceBondStone
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Pieces that are not bond stones fall through to the game's own placement.
            if (piece == null || piece.GetComponent<BondStone>() == null) return true;
            var refusal = StonePiece.PlacementRefusal(__instance);
            if (refusal == null) return true;
            __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize(refusal));
            __result = false;
            // Returning false skips the game method, and the false result reports that nothing was
            // placed.
            return false;
        }
    }

    // Keeps tamed creatures of an unbonded species from travelling. By lookup rather
    // than reference: TeleportCreatures is a soft dependency and this assembly must
    // exist without it.
    [HarmonyPatch]
    internal static class TeleportCreaturesGate
    {
        private const string TypeName = "TeleportCreatures.EffectiveCreaturePolicy";
        private static MethodBase target;

        private static bool Prepare(MethodBase original)
        {
            // Harmony calls Prepare first with a null original and again with the resolved target;
            // the later calls just confirm.
            if (original != null) return true;
            bool loaded = Chainloader.PluginInfos.ContainsKey(Plugin.TeleportCreaturesGuid);
            var type = AccessTools.TypeByName(TypeName);
            if (type == null)
            {
                if (loaded) Plugin.Log.LogError("TeleportCreatures is loaded but " + TypeName +
                    " is missing: the bond gate is OFF, tames travel ungated");
                else Plugin.Log.LogWarning("TeleportCreatures not loaded: bond gate not installed");
                return false;
            }
            // By parameter name and type, not by position.
            target = AccessTools.FirstMethod(type, m =>
                m.Name == "IsAllowed" && !m.IsStatic && m.ReturnType == typeof(bool) &&
                m.GetParameters() is ParameterInfo[] p && p.Length == 5 && p[0].ParameterType == typeof(string) &&
                p[0].Name == "prefabName" && p[1].ParameterType == typeof(bool) && p[1].Name == "isTamed" &&
                p[2].ParameterType == typeof(bool) && p[3].ParameterType == typeof(bool));
            if (target == null)
                Plugin.Log.LogError(TypeName + ".IsAllowed(string prefabName, bool isTamed, bool, bool, PortalContext) not found: " +
                    "the bond gate is OFF, tames travel ungated. Pin TeleportCreatures or update TameBond.");
            else Plugin.Log.LogInfo("bond gate on " + TypeName + "." + target.Name);
            return target != null;
        }

        private static MethodBase TargetMethod() { return target; }

        private static void Postfix(ref bool __result, string prefabName, bool isTamed)
        {
            // The postfix only ever narrows a result: an existing refusal or an untamed creature
            // is left as it was.
            if (!__result || !isTamed) return;
            var player = Player.m_localPlayer;
            // Without a local player there is no one to check the bond against, so the original
            // result stands.
            if (player == null) return;
            if (!Unlock.Allows(player, prefabName)) __result = false;
        }
    }
}
