/*
 * Turns configured species into hammer-buildable bond stones and keeps them in step with later
 * config edits. Register walks Plugin.StoneLines once and calls Build for each species. Build
 * parses the species' line, clones the named prefab, strips its old interactions, adds Piece,
 * WearNTear and BondStone, optionally tints it, and registers it with Jotunn. Each registered
 * prefab is kept in a dictionary, which ApplyEnabled and ApplyCost use to patch live pieces. Using
 * a placed stone runs Unlock.Perform for the stone's species.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace TameBond
{
    // A build piece installed per species at startup. The prefab is a clone of a real
    // vanilla prefab, so the model and colliders are real while the source's own
    // interactive components are stripped off.
    public class BondStone : MonoBehaviour, Hoverable, Interactable
    {
        public string m_species = "";
        public string m_label = "";

        public string GetHoverText()
        {
            // The label is already a localization token string, so it is localized together with
            // the key hint, the optional sacrifice warning and the bonded-species line in one
            // call.
            return Localization.instance.Localize(m_label + "\n[<color=yellow><b>$KEY_Use</b></color>] $tamebond_use" +
                (Plugin.StonesSacrifice.Value ? "\n<color=orange>$tamebond_takes_life</color>" : "") +
                Unlock.BondedLine(Player.m_localPlayer));
        }

        public string GetHoverName() { return Localization.instance.Localize(m_label); }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use or a non-player user is declined, which lets the game treat the
            // interaction as not handled.
            if (hold || !(user is Player player))
                return false;
            // A disabled stone still reports the use as handled, so the player sees the off
            // message and nothing else happens.
            if (!Plugin.StonesEnabled.Value)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tamebond_stone_off"));
                return true;
            }
            Unlock.Perform(player, transform.position, Plugin.StonesSacrifice.Value, m_species);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    // Installs one stone piece per configured species at startup.
    internal static class StonePiece
    {
        private static bool attempted;
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        internal static void Register()
        {
            // The flag is set before any build runs, so a second call does nothing, even if every
            // species failed the first time.
            if (attempted) return;
            attempted = true;
            foreach (var kv in Plugin.StoneLines)
            {
                // Each species is built in its own try, so one bad line or failed clone is logged
                // and the other species still get their stones.
                try { Build(kv.Key, kv.Value.Value); }
                catch (System.Exception e) { Plugin.Log.LogError(kv.Key + " stone not registered: " + e); }
            }
        }

        private static void Build(string species, string line)
        {
            var spec = StoneSpec.Parse(line, out var err);
            if (err != null) { Plugin.Log.LogError("Stones." + species + " ignored: " + err); return; }
            // An empty model field means no stone for this species and is not treated as an error,
            // so it returns without a log.
            if (spec.Model.Length == 0) return;
            var source = PrefabManager.Instance.GetPrefab(spec.Model);
            if (source == null) { Plugin.Log.LogError("Stones." + species + ": no vanilla prefab " + spec.Model + ", stone not registered"); return; }

            var name = "TameBond_" + species;
            var prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (prefab == null) { Plugin.Log.LogError("Stones." + species + ": clone of " + spec.Model + " failed"); return; }
            // Stripping happens before BondStone is added; otherwise the new component, being
            // Interactable and Hoverable, would be destroyed with the rest.
            Strip(prefab);

            var view = prefab.GetComponent<ZNetView>() ?? prefab.AddComponent<ZNetView>();
            // The clone keeps any ZNetView it had, or gets a new one, and is marked persistent so
            // placed stones stay in the world save.
            view.m_persistent = true;
            var piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            var target = PrefabManager.Instance.GetPrefab(species);
            var tamed = target != null ? target.GetComponent<Character>() : null;
            // Uses the tamed creature's m_name token when the species names a prefab with a
            // Character and a non-empty name, otherwise the raw species string, followed by the
            // stone token.
            var label = (tamed != null && !string.IsNullOrEmpty(tamed.m_name) ? tamed.m_name : species) + " $tamebond_stone";
            piece.m_name = label;
            piece.m_description = "$tamebond_stone_desc";
            piece.m_canBeRemoved = true;
            piece.m_enabled = Plugin.StonesEnabled.Value;
            // A source that already has WearNTear keeps its own values; only a fresh one gets 500
            // health and no roof or support wear.
            if (prefab.GetComponent<WearNTear>() == null)
            {
                var wear = prefab.AddComponent<WearNTear>();
                wear.m_health = 500f;
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
            }

            var stone = prefab.AddComponent<BondStone>();
            stone.m_species = species;
            stone.m_label = label;

            // A tint that fails to parse is skipped here without a log, since StoneSpec.Parse has
            // already reported it as an error for that line.
            if (spec.Tint.Length > 0 && StoneSpec.TryParseTint(spec.Tint, out var tr, out var tg, out var tb))
                Tint(prefab, new Color(tr, tg, tb));

            var config = new PieceConfig
            {
                Name = label,
                Description = piece.m_description,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Icon = piece.m_icon,
                Enabled = Plugin.StonesEnabled.Value,
                Requirements = Cost(spec)
            };
            // An empty station setting leaves the piece buildable without a crafting station.
            if (!string.IsNullOrEmpty(Plugin.StoneStation.Value))
                config.CraftingStation = Plugin.StoneStation.Value;

            var custom = new CustomPiece(prefab, false, config);
            if (!PieceManager.Instance.AddPiece(custom)) { Plugin.Log.LogError("Jotunn refused the " + species + " stone"); return; }
            // Only pieces Jotunn accepted are recorded, so ApplyEnabled and ApplyCost never touch
            // a failed build.
            prefabs[species] = prefab;
            Plugin.Log.LogInfo(species + " stone registered from " + spec.Model + ", cost " + line);
        }

        // Removes the source prefab's own interactive components so only the bond
        // stone answers the player.
        private static void Strip(GameObject prefab)
        {
            foreach (var c in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c == null || c is Piece || c is WearNTear || c is ZNetView || c is ZSyncTransform) continue;
                // Components of these kinds are removed at once with DestroyImmediate, on every
                // child including inactive ones.
                if (c is Interactable || c is Hoverable || c is Fireplace || c is Beehive || c is Chair ||
                    c is Container || c is Sign || c is Bed || c is Switch)
                    Object.DestroyImmediate(c);
            }
        }

        // Tints a clone's renderers. Materials are copied first so the vanilla prefab's
        // shared material is never touched.
        private static void Tint(GameObject prefab, Color c)
        {
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.materials;
                foreach (var m in mats)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                    if (m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        // Emission is switched on and set to 30 percent of the tint, so a tint of
                        // (1, 0.5, 0) glows at (0.3, 0.15, 0).
                        m.SetColor("_EmissionColor", c * 0.3f);
                    }
                }
                // The edited array must be assigned back, because changing the returned array
                // alone does not update the renderer.
                r.materials = mats;
            }
        }

        private static RequirementConfig[] Cost(StoneSpec spec)
        {
            var list = new List<RequirementConfig>();
            foreach (var r in spec.Cost)
                list.Add(new RequirementConfig(r.Item, r.Amount, 0, Plugin.RefundOnRemove.Value));
            return list.ToArray();
        }

        // Placement policy. Null means the placement is allowed; otherwise the reason
        // to announce.
        internal static string PlacementRefusal(Player player)
        {
            // The enabled check comes first, so a disabled stone is refused even when no bed
            // distance is configured.
            if (!Plugin.StonesEnabled.Value) return "$tamebond_stone_off";
            // A bed distance of zero or less turns the bed rule off and allows any placement.
            if (Plugin.BedDistance.Value <= 0f) return null;
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile == null || !profile.HaveCustomSpawnPoint()) return "$tamebond_no_bed";
            var dist = Vector3.Distance(profile.GetCustomSpawnPoint(), player.transform.position);
            // With a bed distance of 50, a bed 30 units away allows the placement and one 60 units
            // away returns the far-from-bed reason.
            return dist <= Plugin.BedDistance.Value ? null : "$tamebond_far_from_bed";
        }

        // Lets a config edit also reach pieces already registered this session.
        internal static void ApplyEnabled()
        {
            foreach (var kv in prefabs)
            {
                var piece = kv.Value.GetComponent<Piece>();
                // Only the stored prefab's Piece changes, so the hammer menu follows the new
                // setting without a restart.
                if (piece != null) piece.m_enabled = Plugin.StonesEnabled.Value;
            }
            Plugin.Log.LogInfo("bond stones " + (Plugin.StonesEnabled.Value ? "enabled" : "disabled"));
        }

        // Rewrites a live piece's resources from its config line.
        internal static void ApplyCost(string species)
        {
            // ObjectDB must exist, because the item names are resolved to ItemDrop prefabs through
            // it.
            if (!prefabs.TryGetValue(species, out var prefab) || ObjectDB.instance == null) return;
            var piece = prefab.GetComponent<Piece>();
            var spec = StoneSpec.Parse(Plugin.StoneLines[species].Value, out var err);
            if (piece == null) return;
            if (err != null) { Plugin.Log.LogError("Stones." + species + " ignored: " + err); return; }
            var list = new List<Piece.Requirement>();
            foreach (var r in spec.Cost)
            {
                var obj = ObjectDB.instance.GetItemPrefab(r.Item);
                var drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
                // One unknown item stops the whole update, so the piece keeps its previous cost
                // rather than a partial one.
                if (drop == null) { Plugin.Log.LogError("Stones." + species + " ignored: no item " + r.Item); return; }
                list.Add(new Piece.Requirement { m_resItem = drop, m_amount = r.Amount, m_recover = Plugin.RefundOnRemove.Value });
            }
            piece.m_resources = list.ToArray();
            Plugin.Log.LogInfo(species + " stone cost now " + Plugin.StoneLines[species].Value);
        }
    }
}
