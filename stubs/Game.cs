/*
 * Stand-in for the game's own classes, which can't be had outside the game: only the members that
 * the plug-in calls, and what a host needs to build a scene. Players with what they aim at and an
 * inventory, VisEquipment with the private fields the plug-in reads and a way to wear an item,
 * armour stands, wards, and net views whose ZDO holds text and whose RPCs reach every view that
 * shares that ZDO. There is one client, so nothing crosses a network.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>A living thing; its hover name is its localised m_name.</summary>
public class Character : MonoBehaviour
{
    public string m_name = "";

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Player : Character
{
    public static Player m_localPlayer;

    /// <summary>The profile's name, which the game shows above the player.</summary>
    public string m_playerName = "";
    /// <summary>What the crosshair is on: any object, and a character.</summary>
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory();
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public string GetPlayerName() => m_playerName;
    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;
    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows a message on the HUD; here, on the console.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool quiet = false)
        => Console.WriteLine($"[MessageHud {type}] {msg}");
}

public interface IMonoUpdater { }

/// <summary>The visible outfit of a player, a stand or a creature.</summary>
public class VisEquipment : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public SkinnedMeshRenderer m_bodyModel;
    public bool m_isArmorStand;

    private int m_currentHelmetItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentShoulderItemHash;
    private int m_currentUtilityItemHash;
    private int m_currentTrinketItemHash;
    private GameObject m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;
    private List<GameObject> m_utilityItemInstances;
    private List<GameObject> m_trinketItemInstances;

    private void Awake() => Instances.Add(this);

    private void OnDestroy() => Instances.Remove(this);

    /// <summary>
    /// Wears the item with this prefab name in the slot (helmet, chest, legs, cape, utility or
    /// trinket), or nothing for a null name: the slot's hash is set and the old instance is
    /// replaced by a new one under this object.
    /// </summary>
    public void Wear(string slot, string itemName)
    {
        int hash = string.IsNullOrEmpty(itemName) ? 0 : ObjectDB.Hash(itemName);
        switch (slot)
        {
            case "helmet":
                Object.Destroy(m_helmetItemInstance);
                m_currentHelmetItemHash = hash;
                m_helmetItemInstance = Spawn(hash);
                break;
            case "chest": Replace(ref m_currentChestItemHash, ref m_chestItemInstances, hash); break;
            case "legs": Replace(ref m_currentLegItemHash, ref m_legItemInstances, hash); break;
            case "cape": Replace(ref m_currentShoulderItemHash, ref m_shoulderItemInstances, hash); break;
            case "utility": Replace(ref m_currentUtilityItemHash, ref m_utilityItemInstances, hash); break;
            case "trinket": Replace(ref m_currentTrinketItemHash, ref m_trinketItemInstances, hash); break;
            default: throw new ArgumentException("No such slot: " + slot);
        }
    }

    private void Replace(ref int currentHash, ref List<GameObject> instances, int hash)
    {
        if (instances != null) foreach (var old in instances) Object.Destroy(old);
        currentHash = hash;
        var spawned = Spawn(hash);
        instances = spawned ? new List<GameObject> { spawned } : null;
    }

    /// <summary>An instance of the item's prefab, with a renderer showing copies of the
    /// prefab's materials, as the game makes when an item is put on.</summary>
    private GameObject Spawn(int hash)
    {
        GameObject prefab = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (!prefab) return null;

        var instance = new GameObject(prefab.name + "(Clone)");
        instance.transform.SetParent(transform);
        instance.transform.position = transform.position;
        var renderers = new List<Renderer>();
        prefab.GetComponentsInChildren(true, renderers);
        var materials = new List<Material>();
        foreach (var renderer in renderers)
            foreach (var material in renderer.materials) materials.Add(new Material(material));
        instance.AddComponent<SkinnedMeshRenderer>().materials = materials.ToArray();
        return instance;
    }
}

public class ArmorStand : MonoBehaviour
{
    public VisEquipment m_visEquipment;
    public ZNetView m_netViewOverride;
    public string m_name = "";
}

/// <summary>A networked object's shared data; here only its text values.</summary>
public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public string GetString(string name, string defaultValue = "")
        => m_strings.TryGetValue(name, out var value) ? value : defaultValue;

    public void Set(string name, string value) => m_strings[name] = value;
}

/// <summary>Joins an object to its ZDO. RPCs go to every view that shares the ZDO: the copies of
/// that object on every client.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    private static readonly List<ZNetView> s_views = new List<ZNetView>();
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        s_views.Add(this);
    }

    private void OnDestroy()
    {
        s_views.Remove(this);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;

    /// <summary>Stand-in only: makes this view another client's copy of the object whose ZDO
    /// this is.</summary>
    public void Share(ZDO zdo) => m_zdo = zdo;

    public void Register<T>(string name, Action<long, T> f)
        => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        foreach (var view in s_views.ToArray())
            if (view.m_zdo == m_zdo && view.m_functions.TryGetValue(method, out var function))
                function(0L, parameters);
    }
}

/// <summary>The item prefabs, found by the hash that VisEquipment stores.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal static int Hash(string name) => name.GetHashCode();

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item && Hash(item.name) == hash);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

/// <summary>A ward: inside its radius, only the players it has given access may build or
/// change things.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_areas = new List<PrivateArea>();

    public float m_radius = 10f;
    /// <summary>Whether its owner has given the local player access.</summary>
    public bool m_permitted;

    private void Awake() => s_areas.Add(this);

    private void OnDestroy() => s_areas.Remove(this);

    /// <summary>False when the point lies inside a ward that has not given the local player
    /// access.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
        => s_areas.TrueForAll(area => area.m_permitted
            || Vector3.Distance(area.transform.position, point) > area.m_radius + radius);
}

/// <summary>Replaces $words with their text in the current language.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
        => Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public static class Utils
{
    /// <summary>The prefab's name: an instance's name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
