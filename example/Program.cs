// The host's part: starts the game stand-in, loads the plugins as BepInEx does (TeleportCreatures
// first, unless started with --without-teleportcreatures) and takes the player's actions as typed
// commands on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using UnityEngine;

public static class Host
{
    private const string PluginGuid = "melnelin.TameBond";

    public static void Main(string[] args)
    {
        // Without the flag TeleportCreatures is loaded too, and every plugin has run Awake before
        // any input is read.
        Start(!args.Contains("--without-teleportcreatures"));
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            Console.WriteLine("> " + line);
            // Only a missing word (index), an unparsable number (format) or an unknown name (key)
            // is reported with a leading "?", and the loop goes on; any other exception ends the
            // program.
            try { Execute(line); }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is KeyNotFoundException)
            {
                Console.WriteLine("? " + e.Message);
            }
        }
    }

    /// <summary>Loads each plugin assembly by name, registers its plugins and adds them to the manager object, which runs their Awake; then starts the game.</summary>
    public static void Start(bool withTeleportCreatures)
    {
        var manager = new GameObject("BepInEx_Manager");
        // TeleportCreatures comes first, so its plugins are registered and awake before those of
        // TameBond.
        foreach (var assembly in withTeleportCreatures ? new[] { "TeleportCreatures", "TameBond" } : new[] { "TameBond" })
            foreach (var type in Assembly.Load(assembly).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
            {
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                // The entry is stored before AddComponent runs Awake, but Instance is set only
                // after it returns, so during a plugin's own Awake its entry exists with a null
                // Instance.
                Chainloader.PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        // Runs after every plugin's Awake, so handlers hooked there to
        // PrefabManager.OnVanillaPrefabsAvailable are called once the prefabs exist, before the
        // world and the player are set up.
        Game.Load();
    }

    public static void Execute(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var player = Player.m_localPlayer;
        var hammer = ZNetScene.instance.GetPrefab(PieceTables.Hammer).GetComponent<PieceTable>();
        switch (w[0])
        {
            case "world":
                // A bare "world" sets the name to null, which stands for no world being played.
                ZNet.instance.m_worldName = w.Length > 1 ? w[1] : null;
                break;
            case "goto":
                player.transform.position = At(w, 1);
                break;
            case "bed":
                if (w.Length > 1) Game.instance.GetPlayerProfile().SetCustomSpawnPoint(At(w, 1));
                else Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
                break;
            case "spawn":
                // spawn NAME X Z [wild]: the copy is tamed unless a fifth word is exactly "wild",
                // so "spawn Wolf 3 4 wild" leaves a wild wolf at (3, 0, 4); a prefab without a
                // Character gets no tame state at all.
                ZNetScene.instance.Spawn(w[1], At(w, 2)).GetComponent<Character>()?.SetTamed(w.Length < 5 || w[4] != "wild");
                break;
            case "hammer":
                foreach (var piece in hammer.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p.m_enabled))
                    Console.WriteLine($"{piece.name}: {Localization.instance.Localize(piece.m_name)}, " +
                        string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)) +
                        (piece.m_craftingStation != null ? " at " + piece.m_craftingStation.name : ""));
                break;
            case "build":
                // The prefab name must match exactly; an unknown name throws KeyNotFoundException,
                // which the loop reports.
                var built = hammer.m_pieces.Find(p => p.name == w[1]) ?? throw new KeyNotFoundException("no piece " + w[1] + " in the hammer");
                Console.WriteLine(player.TryPlacePiece(built.GetComponent<Piece>()) ? "placed " + w[1] : "not placed");
                break;
            case "use":
                Nearest()?.Interact(player, false, w.Length > 1 && w[1] == "alt");
                break;
            case "hover":
                // Rich-text tags are stripped, so "[<color=yellow><b>E</b></color>] Read" prints
                // as "[E] Read".
                Console.WriteLine(Regex.Replace((Nearest() as Hoverable)?.GetHoverText() ?? "", "<[^>]*>", ""));
                break;
            case "portal":
                // Teleporting onto the player's own spot leaves the position unchanged, so any
                // visible effect comes from code hooked to TeleportTo.
                player.TeleportTo(player.transform.position);
                break;
            case "set":
                // Split into at most four words so the value keeps its inner spaces: "set A b 1 2"
                // writes "b = 1 2" under [A], and with no fourth word the key is written with an
                // empty value.
                var setting = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                Set(setting[1], setting[2], setting.Length > 3 ? setting[3].Trim() : "");
                break;
            default:
                Console.WriteLine("? commands: world, goto, bed, spawn, hammer, build, use, hover, portal, set");
                break;
        }
    }

    /// <summary>
    /// Words i and i+1 are X and Z, parsed with the invariant culture so "2.5" reads the same under
    /// any locale; Y is always 0.
    /// </summary>
    private static Vector3 At(string[] w, int i) =>
        new Vector3(float.Parse(w[i], CultureInfo.InvariantCulture), 0f, float.Parse(w[i + 1], CultureInfo.InvariantCulture));

    /// <summary>The usable object nearest the player.</summary>
    private static Interactable Nearest() => UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().OfType<Interactable>()
        .OrderBy(i => Vector3.Distance(((Component)i).transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();

    /// <summary>Writes "KEY = VALUE" under [SECTION] of the plugin's config file as an admin would, then waits for its reload.</summary>
    private static void Set(string section, string key, string value)
    {
        var config = Chainloader.PluginInfos[PluginGuid].Instance.Config;
        var lines = File.ReadAllLines(config.ConfigFilePath).ToList();
        // Only a line that is exactly the header matches; otherwise a new header is appended at
        // the end of the file.
        var start = lines.IndexOf($"[{section}]");
        if (start < 0)
        {
            lines.Add($"[{section}]");
            start = lines.Count - 1;
        }
        var end = lines.FindIndex(start + 1, l => l.StartsWith("["));
        // Searches only between the header and the next line starting with "[" (or the end of the
        // file), skips lines starting with "#", and compares the text before the first "=" with
        // the key.
        var at = lines.FindIndex(start + 1, (end < 0 ? lines.Count : end) - start - 1, l => !l.StartsWith("#") && l.Split('=')[0].Trim() == key);
        if (at < 0) lines.Insert(start + 1, $"{key} = {value}");
        else lines[at] = $"{key} = {value}";

        using (var reloaded = new SemaphoreSlim(0))
        {
            EventHandler done = (_, __) => reloaded.Release();
            // Subscribed before the file is written, so a reload raised as soon as the file lands
            // is not missed.
            config.ConfigReloaded += done;
            // Writing a temporary file and moving it over the config makes the new content appear
            // as one whole file rather than in pieces.
            File.WriteAllLines(config.ConfigFilePath + ".tmp", lines);
            File.Move(config.ConfigFilePath + ".tmp", config.ConfigFilePath, true);
            // Waits up to ten seconds for ConfigReloaded; without it a "?" line is printed and the
            // command still finishes.
            if (!reloaded.Wait(TimeSpan.FromSeconds(10))) Console.WriteLine("? the config file was not reloaded");
            config.ConfigReloaded -= done;
        }
    }
}
