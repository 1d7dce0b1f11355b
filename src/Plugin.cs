/*
 * Sets up the mod: binds admin-only settings, keeps parsed copies of the species list and the
 * young map in static fields, and adds English text, stone registration and Harmony patches.
 * Unlock reads these fields, along with UnlockRadius, YoungTravel, Unlisted and WorldKey, each
 * time a player bonds, hovers or sends a tame through a portal. SettingChanged handlers reparse
 * the lists or update the stones, so most changes take effect without a restart. Awake has to
 * finish before these statics hold the configured values.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TameBond
{
    /// <summary>
    /// BepInEx loads this plugin after Jotunn, and also after TeleportCreatures when that mod is
    /// present. Jotunn's network check requires every peer to run this mod with a matching minor
    /// version.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(TeleportCreaturesGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "melnelin.TameBond";
        public const string Name = "TameBond";
        public const string Version = "0.1.1";

        /// <summary>
        /// Used both for the soft dependency and for the Chainloader lookup at the end of Awake.
        /// </summary>
        public const string TeleportCreaturesGuid = "odinplus.TeleportCreatures";

        internal static ManualLogSource Log;
        /// <summary>
        /// Both maps start from a parse of an empty setting, so each has a value before Awake
        /// replaces it.
        /// </summary>
        internal static SpeciesList Species = SpeciesList.Parse("");
        internal static YoungMap Young = YoungMap.Parse("", out _);

        internal static ConfigEntry<string> SpeciesCfg;
        internal static ConfigEntry<UnlistedRule> Unlisted;
        internal static ConfigEntry<string> YoungCfg;
        internal static ConfigEntry<bool> YoungTravel;
        internal static ConfigEntry<float> UnlockRadius;
        internal static ConfigEntry<bool> VegvisirEnabled, VegvisirSpawnOnly, VegvisirSacrifice;
        internal static ConfigEntry<bool> StonesSacrifice;
        internal static ConfigEntry<bool> StonesEnabled;
        internal static ConfigEntry<float> SpawnDistance;
        internal static ConfigEntry<float> BedDistance;
        internal static ConfigEntry<bool> RefundOnRemove;
        internal static ConfigEntry<string> StoneStation;
        /// <summary>
        /// Keyed by species name and filled only for the species listed when Awake runs; a species
        /// added later has no entry until the next start.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<string>> StoneLines = new Dictionary<string, ConfigEntry<string>>();

        /// <summary>Default stone line for each of the default species.</summary>
        private static readonly Dictionary<string, string> DefaultStones = new Dictionary<string, string>
        {
            ["Boar"] = "piece_beehive | #D9A441 | DeerHide:20,Bronze:5,TrophyBoar:3",
            ["Wolf"] = "darkwood_wolf | #8FC7FF | WolfPelt:20,Silver:5,TrophyWolf:3",
            ["Lox"] = "darkwood_raven | #E0B050 | LoxPelt:20,BlackMetal:5,TrophyLox:3",
            ["Asksvin"] = "piece_wisplure | #FF7A30 | ScaleHide:20,FlametalNew:5,TrophyAsksvin:3",
            ["Moose"] = "piece_moose_throne | #7FE0C8 | MooseHide:20,Gold:5,TrophyMoose:3"
        };

        /// <summary>How species missing from the list are treated at a portal.</summary>
        public enum UnlistedRule { Free, Blocked }
        /// <summary>
        /// Kept as a field so the patches stay tied to this plugin's own Harmony id.
        /// </summary>
        Harmony harmony;

        void Awake()
        {
            Log = Logger;

            // One attributes instance is shared by every entry below, so Jotunn treats all of them
            // as admin-only settings.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // Parsed three times below: once for the stone lines, once into Species, and again on
            // every change.
            SpeciesCfg = Config.Bind("Species", "List", "Boar,Wolf,Lox,Asksvin,Moose",
                new ConfigDescription(
                    "Prefab names of the species that need a bond before they follow through a portal. " +
                    "A species added here gets its Stones line at the next game start.",
                    null, admin));
            // LoadYoung parses this; a malformed value is logged and the map already in use is
            // kept.
            YoungCfg = Config.Bind("Species", "Young",
                "Boar_piggy:Boar,Wolf_cub:Wolf,Lox_Calf:Lox,Asksvin_hatchling:Asksvin,Moose_calf:Moose",
                new ConfigDescription(
                    "Juvenile prefab to species, as YoungPrefab:Species pairs. Young never count for a bond; " +
                    "whether they travel is YoungTravel.", null, admin));
            YoungTravel = Config.Bind("Species", "YoungTravel", false,
                new ConfigDescription(
                    "Let a listed young animal follow a player who holds its species' bond. Off, young never " +
                    "go through a portal.", null, admin));
            // Unlock.Allows returns true for a species outside both lists only when this is Free.
            Unlisted = Config.Bind("Species", "UnlistedSpecies", UnlistedRule.Blocked,
                new ConfigDescription(
                    "Species not in the list: Free leaves them to TeleportCreatures' own policy, Blocked " +
                    "never lets them through.", null, admin));
            // Unlock.Perform passes this to SpeciesNear as the distance limit. With the default of
            // 10, a tame standing 12 m from the stone is skipped.
            UnlockRadius = Config.Bind("Unlock", "Radius", 10f,
                new ConfigDescription(
                    "Metres around the stone within which a tame counts for the bond.",
                    new AcceptableValueRange<float>(1f, 50f), admin));
            VegvisirEnabled = Config.Bind("Vegvisir", "Enabled", true,
                new ConfigDescription(
                    "Shift + Use on a Vegvisir bonds every listed species in range. Plain Use keeps its " +
                    "vanilla job.", null, admin));
            // Works together with SpawnDistance, which sets how close to StartTemple a Vegvisir
            // must stand to count as the spawn stone.
            VegvisirSpawnOnly = Config.Bind("Vegvisir", "SpawnOnly", true,
                new ConfigDescription(
                    "Only the Vegvisir at the start temple bonds; other boss stones refuse.", null, admin));
            SpawnDistance = Config.Bind("Vegvisir", "SpawnDistance", 100f,
                new ConfigDescription(
                    "Metres from the StartTemple location within which a Vegvisir counts as the spawn stone.",
                    new AcceptableValueRange<float>(10f, 500f), admin));
            VegvisirSacrifice = Config.Bind("Vegvisir", "Sacrifice", true,
                new ConfigDescription(
                    "Bonding at the Vegvisir kills the animal bonded (one per kind), so each player brings their own.",
                    null, admin));
            StonesSacrifice = Config.Bind("Stones", "Sacrifice", true,
                new ConfigDescription("Bonding at a bond stone kills the animal bonded.", null, admin));
            StonesEnabled = Config.Bind("Stones", "Enabled", false,
                new ConfigDescription(
                    "Offer the per-species bond stones in the hammer and let placed stones bond. Off (the " +
                    "default), only the spawn Vegvisir bonds.", null, admin));
            // The range allows 0, which turns the bed check off completely.
            BedDistance = Config.Bind("Stones", "BedDistance", 50f,
                new ConfigDescription(
                    "A stone can only be placed this close to the placer's own bed (spawn point); 0 lifts " +
                    "the rule.", new AcceptableValueRange<float>(0f, 500f), admin));
            RefundOnRemove = Config.Bind("Stones", "RefundOnRemove", false,
                new ConfigDescription(
                    "Give the materials back when a stone is picked up with the hammer. Read at game start.",
                    null, admin));
            StoneStation = Config.Bind("Stones", "CraftingStation", "piece_workbench",
                new ConfigDescription(
                    "Crafting station a stone needs nearby; empty for none. Read at game start.", null, admin));

            // One line per configured species, so a newly added one gets its stone on the next start.
            foreach (var name in SpeciesList.Parse(SpeciesCfg.Value).Names)
            {
                // For a species without a default, stone is left null, so the entry defaults to an
                // empty line and that species gets no stone. For example, adding "Deer" to the
                // list produces an empty Deer line.
                DefaultStones.TryGetValue(name, out var stone);
                StoneLines[name] = Config.Bind("Stones", name, stone ?? "",
                    new ConfigDescription(
                        "This species' stone as 'model | #rrggbb tint | Item:Amount,...': a vanilla buildable " +
                        "to clone, a tint for its materials, the build cost. Empty: no stone. Model and tint " +
                        "are read at game start, the cost applies live.", null, admin));
                // Each iteration has its own foreach variable, so every handler recomputes the
                // cost for its own species only.
                StoneLines[name].SettingChanged += (_, __) => StonePiece.ApplyCost(name);
            }

            // Reassigning the field replaces the whole list at once, and Unlock's SpeciesNear and
            // Allows see the new list on their next call.
            Species = SpeciesList.Parse(SpeciesCfg.Value);
            SpeciesCfg.SettingChanged += (_, __) => Species = SpeciesList.Parse(SpeciesCfg.Value);
            // Runs after the static default is set, so if the configured value is bad at startup,
            // Young keeps the map parsed from an empty setting.
            LoadYoung();
            YoungCfg.SettingChanged += (_, __) => LoadYoung();
            // Turning stones on or off takes effect live through StonePiece.ApplyEnabled, unlike
            // the model and tint, which are read only at start.
            StonesEnabled.SettingChanged += (_, __) => StonePiece.ApplyEnabled();

            // Unlock sends these keys with a "$" prefix through Localization.instance.Localize,
            // both in its messages and in the hover line.
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
            {
                ["tamebond_stone"] = "bond stone",
                ["tamebond_stone_desc"] =
                    "Bring one of them here and use the stone: that kind may then follow you through portals.",
                ["tamebond_use"] = "Bond tames in range",
                ["tamebond_bonded"] = "Bonded with",
                ["tamebond_given"] = "the animal is given to the stone",
                ["tamebond_takes_life"] = "Bonding takes the animal's life",
                ["tamebond_already"] = "Already bonded with",
                ["tamebond_none"] = "No tame of a bondable kind is near the stone",
                ["tamebond_not_spawn"] = "Only the stone at the start temple binds tames",
                ["tamebond_no_world"] = "Not in a world",
                ["tamebond_bonded_here"] = "Bonded here",
                ["tamebond_stone_off"] = "Bond stones are not in use on this server",
                ["tamebond_no_bed"] = "A bond stone stands near your bed; claim one first",
                ["tamebond_far_from_bed"] = "Too far from your bed for a bond stone"
            });

            // Reloads the config whenever its file is written, which raises SettingChanged.
            new ConfigFileWatcher(Config);

            // Deferred until vanilla prefabs exist, because each stone clones a vanilla buildable
            // named in its Stones line.
            PrefabManager.OnVanillaPrefabsAvailable += StonePiece.Register;

            harmony = new Harmony(Guid);
            // Applies every Harmony patch class found in this assembly.
            harmony.PatchAll(typeof(Plugin).Assembly);

            // The lookup only decides which message is logged; Awake carries on the same way
            // whether or not the mod is found.
            if (Chainloader.PluginInfos.TryGetValue(TeleportCreaturesGuid, out var tc))
                Log.LogInfo($"{Name} {Version} with TeleportCreatures {tc.Metadata.Version}");
            else
                Log.LogWarning($"{Name} {Version}: TeleportCreatures is not loaded, so nothing transports " +
                    "tames; bonds are still recorded");
        }

        /// <summary>Applied at game start and again whenever the setting changes.</summary>
        private static void LoadYoung()
        {
            // On a parse error the setting is logged as ignored and the map in use stays.
            var young = YoungMap.Parse(YoungCfg.Value, out var error);
            // A non-null error leaves Young untouched, so a broken edit never clears the young map
            // in use.
            if (error != null) Log.LogError($"Species.Young ignored: {error}");
            else Young = young;
        }

        /// <summary>The world being played, or null where none is; bonds are kept per world.</summary>
        internal static string WorldKey()
        {
            // Gives null both when no ZNet instance exists and when the world name is empty.
            var name = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            // A null key makes Unlock.Perform report "$tamebond_no_world", makes Allows refuse
            // listed species, and makes BondedLine return an empty string.
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }
}
