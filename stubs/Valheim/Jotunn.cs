// Stand-in for Jotunn: the config file watcher, translations fed to the game's Localization, the
// game's prefabs and their clones, and custom pieces put into the game's piece tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>Only carries its values: there is no server here to compare them with.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }

    /// <summary>Reloads the config file whenever it is written.</summary>
    public class ConfigFileWatcher
    {
        private static readonly List<FileSystemWatcher> watching = new List<FileSystemWatcher>();

        public ConfigFileWatcher(ConfigFile config)
        {
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(config.ConfigFilePath), Path.GetFileName(config.ConfigFilePath));
            FileSystemEventHandler reload = (_, __) => { lock (config) config.Reload(); };
            watcher.Changed += reload;
            watcher.Created += reload;
            watcher.Renamed += (sender, e) => reload(sender, e);
            watcher.EnableRaisingEvents = true;
            lock (watching) watching.Add(watcher);
        }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        /// <summary>
        /// fixReference is ignored here, while Jotunn uses it to have mock references in the prefab
        /// replaced by the game's own objects.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
        }
    }

    public class CustomLocalization
    {
        /// <summary>Words of the game's selected language reach its Localization; others are not shown here.</summary>
        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (language != Localization.instance.GetSelectedLanguage()) return;
            foreach (var kv in words) Localization.instance.AddWord(kv.Key, kv.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => localization;
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once the game's content exists.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) => ZNetScene.instance?.GetPrefab(name);

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            var clone = UnityEngine.Object.Instantiate(prefab);
            clone.name = name;
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Applies the piece's config and puts it into its piece table; a second piece of one name is refused.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            // The piece goes into its table at once here; Jotunn keeps added pieces and puts them
            // into the game's piece tables later, once the game has loaded its content.
            var table = PrefabManager.Instance.GetPrefab(customPiece.Config.PieceTable)?.GetComponent<PieceTable>();
            if (table == null || customPiece.Piece == null || table.m_pieces.Any(p => p.name == customPiece.PiecePrefab.name))
                return false;
            var config = customPiece.Config;
            var piece = customPiece.Piece;
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_enabled = config.Enabled;
            piece.m_resources = config.Requirements
                .Select(r => new Piece.Requirement
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_recover = r.Recover
                })
                .Where(r => r.m_resItem != null).ToArray();
            piece.m_craftingStation = string.IsNullOrEmpty(config.CraftingStation) ? null
                : PrefabManager.Instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            table.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }
}
