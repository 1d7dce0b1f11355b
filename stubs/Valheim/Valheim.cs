// Stand-in for the game: its types that the plugin uses, a small vanilla content list, and a start
// that lays a world named Midgard with the player at the start temple. No server, renderer or input.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class MessageHud
{
    public enum MessageType { Center = 2 }
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();
    private readonly Dictionary<string, string> keys = new Dictionary<string, string> { ["Use"] = "E", ["AltPlace"] = "Shift" };

    /// <summary>
    /// Always English here, while the game returns the language the player chose.
    /// </summary>
    public string GetSelectedLanguage() => "English";
    public void AddWord(string key, string text) { words[key] = text; }

    /// <summary>Replaces each $word with its translation and each $KEY_ with the key bound to it.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(KEY_)?(\w+)", m =>
        (m.Groups[1].Success ? keys : words).TryGetValue(m.Groups[2].Value, out var s) ? s : m.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)");
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class CraftingStation : MonoBehaviour { }
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    private bool owner;

    /// <summary>Only objects in the world have network data; prefabs do not.</summary>
    public bool IsValid() => gameObject.activeSelf;
    public bool IsOwner() => owner;
    public void ClaimOwnership() { owner = true; }
}

// The vanilla parts a bond stone strips off its model.
public class ZSyncTransform : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class Chair : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class Sign : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class Switch : MonoBehaviour { }

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public float m_health = 100f;
    private bool tamed;

    /// <summary>Every character in the world; the dead stay until the world removes them, which it does not here.</summary>
    public static List<Character> GetAllCharacters() => Object.FindObjectsOfType<Character>().ToList();

    public bool IsTamed() => tamed;
    public void SetTamed(bool value) { tamed = value; }
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_health <= 0f;

    /// <summary>Health is the owner's to set; others' changes are dropped.</summary>
    public void SetHealth(float health)
    {
        var view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        m_health = health;
        if (IsDead()) System.Console.WriteLine($"{m_name} at {transform.position} dies");
    }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public string GetPlayerName() => m_name;

    /// <summary>
    /// Prints the message to standard output instead of showing it on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) { System.Console.WriteLine($"[{type}] {msg}"); }

    /// <summary>Places a copy of the piece where the player stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        // The piece is always placed where the player stands, with no checks and no resources
        // taken, while the game checks the placement and uses up the piece's requirements.
        var placed = Object.Instantiate(piece.gameObject);
        placed.transform.position = transform.position;
        placed.SetActive(true);
        return true;
    }

    /// <summary>
    /// Moves the player at once and takes only a position; the game's TeleportTo also takes a
    /// rotation and a distant-teleport flag and returns whether the teleport started.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportTo(Vector3 pos) { transform.position = pos; }
}

public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Vegvisir";
    public string m_locationName = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Read the runes");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Only prints the message here; reading a Vegvisir in the game also reveals the location
        // on the map.
        if (hold || !(character is Player player)) return false;
        player.Message(MessageHud.MessageType.Center, "The runes mark " + m_locationName + " on your map");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class PlayerProfile
{
    private Vector3? customSpawnPoint;

    public bool HaveCustomSpawnPoint() => customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => customSpawnPoint ?? default(Vector3);
    public void SetCustomSpawnPoint(Vector3 point) { customSpawnPoint = point; }
    public void ClearCustomSpawnPoint() { customSpawnPoint = null; }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class ZNet
{
    public static ZNet instance;
    /// <summary>Null or empty: no world is being played.</summary>
    public string m_worldName;

    public string GetWorldName() => m_worldName;
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (var kv in m_locationIcons) icons[kv.Key] = kv.Value;
    }
}

/// <summary>The game's prefabs, and what it spawns from them into the world.</summary>
public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);

    /// <summary>A copy of the prefab in the world, owned by the server rather than this client.</summary>
    public GameObject Spawn(string name, Vector3 position)
    {
        var spawned = Object.Instantiate(GetPrefab(name) ?? throw new KeyNotFoundException("no prefab " + name));
        spawned.transform.position = position;
        spawned.SetActive(true);
        return spawned;
    }
}

public class Game
{
    public static Game instance;
    private readonly PlayerProfile profile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile() => profile;

    private static readonly string[] Items =
        ("Wood,DeerHide,Bronze,TrophyBoar,WolfPelt,Silver,TrophyWolf,LoxPelt,BlackMetal,TrophyLox," +
         "ScaleHide,FlametalNew,TrophyAsksvin,MooseHide,Gold,TrophyMoose").Split(',');

    /// <summary>Prefab:display name; Hen is a tameable kind that the plugin's default list leaves out.</summary>
    private static readonly string[] Creatures =
        ("Boar:Boar,Boar_piggy:Piggy,Wolf:Wolf,Wolf_cub:Wolf cub,Lox:Lox,Lox_Calf:Lox calf,Asksvin:Asksvin," +
         "Asksvin_hatchling:Asksvin hatchling,Moose:Moose,Moose_calf:Moose calf,Hen:Hen").Split(',');

    /// <summary>Buildable models with their interactive part, if any, and whether their material glows.</summary>
    private static readonly (string, System.Type, bool)[] Models =
    {
        ("piece_beehive", typeof(Beehive), false), ("darkwood_wolf", null, false), ("darkwood_raven", null, false),
        ("piece_wisplure", typeof(Fireplace), true), ("piece_moose_throne", typeof(Chair), false)
    };

    /// <summary>Makes the game's content, a world named Midgard and the player at its start temple.</summary>
    public static void Load()
    {
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        foreach (var item in Items) ObjectDB.instance.m_items.Add(Prefab(item, typeof(ItemDrop)));
        foreach (var creature in Creatures)
        {
            var c = Prefab(creature.Split(':')[0], typeof(ZNetView), typeof(Character)).GetComponent<Character>();
            c.m_name = creature.Split(':')[1];
        }
        foreach (var (name, part, glows) in Models)
        {
            var model = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Renderer));
            if (part != null) model.AddComponent(part);
            var colors = new Dictionary<string, Color> { ["_Color"] = new Color(1f, 1f, 1f) };
            if (glows) colors["_EmissionColor"] = new Color(0.5f, 0.5f, 1f);
            model.GetComponent<Renderer>().sharedMaterials = new[] { new Material(name + "_mat", colors) };
        }
        var workbench = Prefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(CraftingStation));
        workbench.GetComponent<Piece>().m_name = "Workbench";
        workbench.GetComponent<Piece>().m_resources = new[]
            { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10 } };
        Prefab(Jotunn.Configs.PieceTables.Hammer, typeof(PieceTable)).GetComponent<PieceTable>().m_pieces.Add(workbench);
        Prefab("Vegvisir_Eikthyr", typeof(ZNetView), typeof(Vegvisir)).GetComponent<Vegvisir>().m_locationName = "Eikthyrnir";
        var player = Prefab("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        player.m_name = "Bjorn";
        PrefabManager.VanillaPrefabsAvailable();

        ZNet.instance = new ZNet { m_worldName = "Midgard" };
        ZoneSystem.instance = new ZoneSystem();
        ZoneSystem.instance.m_locationIcons[new Vector3(0f, 0f, 0f)] = "StartTemple";
        ZoneSystem.instance.m_locationIcons[new Vector3(1000f, 0f, 1000f)] = "Eikthyrnir";
        ZNetScene.instance.Spawn("Vegvisir_Eikthyr", new Vector3(0f, 0f, 0f));
        ZNetScene.instance.Spawn("Vegvisir_Eikthyr", new Vector3(1000f, 0f, 1000f));
        instance = new Game();
        Player.m_localPlayer = ZNetScene.instance.Spawn("Player", new Vector3(0f, 0f, 0f)).GetComponent<Player>();
        Player.m_localPlayer.GetComponent<ZNetView>().ClaimOwnership();
    }

    /// <summary>A prefab is kept inactive: it is not in the world.</summary>
    private static GameObject Prefab(string name, params System.Type[] parts)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        foreach (var part in parts) prefab.AddComponent(part);
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }
}
