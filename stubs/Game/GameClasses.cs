// Stand-in for the game's own classes that the mod calls: the network scene and its objects,
// characters and players with health, inventory and status effects, items, build pieces,
// environments, random events and the message HUD. Methods that the mod patches are not inlined
// and are called where the game calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs, for prefab names in saved objects.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

// ---------------- Network objects ----------------

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    /// <summary>Every networked object of the world, as the world file keeps them.</summary>
    internal static readonly List<ZDO> All = new List<ZDO>();
    private static uint _nextId = 1;

    public ZDOID m_uid;
    public int m_prefab;
    public bool m_persistent;
    public long m_owner;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public Dictionary<string, string> m_strings = new Dictionary<string, string>();
    public Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    public Dictionary<string, long> m_longs = new Dictionary<string, long>();

    internal static ZDO Create(int prefab, Vector3 position, Quaternion rotation, bool persistent)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID { UserID = ZNet.LocalUID, ID = _nextId++ }, m_prefab = prefab, m_position = position, m_rotation = rotation, m_persistent = persistent };
        All.Add(zdo);
        return zdo;
    }

    internal static void Adopt(ZDO zdo)
    {
        _nextId = Math.Max(_nextId, zdo.m_uid.ID + 1);
        All.Add(zdo);
    }

    public void Set(string name, string value) => m_strings[name] = value;
    public void Set(string name, bool value) => m_bools[name] = value;
    public void Set(string name, long value) => m_longs[name] = value;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string value) ? value : defaultValue;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetOwner(long uid) => m_owner = uid;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public ZDO.ObjectType m_type;
    public bool m_persistent;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            return;
        }
        // An object has one network identity, however many views it carries.
        ZNetView first = GetComponent<ZNetView>();
        if (first != this && first.IsValid())
        {
            m_zdo = first.m_zdo;
            return;
        }
        string prefabName = name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name;
        m_zdo = ZDO.Create(prefabName.GetStableHashCode(), transform.position, transform.rotation, m_persistent);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZDO.All.Remove(m_zdo);
        m_zdo = null;
    }

    protected override void OnCloned()
    {
        base.OnCloned();
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.LocalUID);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    /// <summary>Makes the object that a ZDO describes, with that ZDO as its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.m_prefab);
        if (prefab == null) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        try
        {
            return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_initZDO = null;
            ZNetView.m_useInitZDO = false;
        }
    }
}

public class ZNet : MonoBehaviour
{
    internal const long LocalUID = 1;
    public static ZNet instance;
    private void Awake() => instance = this;
    /// <summary>
    /// Always true in this stub, whereas the game answers true only on the server or host and false
    /// on a client that joined.
    /// </summary>
    public bool IsServer() => true;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() => instance = this;

    /// <summary>The stand-in's world is flat ground at height 0.</summary>
    public float GetGroundHeight(Vector3 p) => 0f;
}

public class PlayerProfile
{
    private Vector3? m_customSpawnPoint;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();
    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

// ---------------- Environment, events and messages ----------------

public class EnvSetup
{
    public string m_name;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    private string m_forceEnv = "";
    private void Awake() => instance = this;

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    /// <summary>The forced environment, else the natural cycle's first one.</summary>
    public string GetCurrentEnvironmentName() => m_forceEnv != "" ? m_forceEnv : m_environments[0].m_name;
    internal bool IsForced => m_forceEnv != "";
}

public class RandomEvent
{
    public string m_name;
    public float m_duration = 60f;
    public string m_startMessage;
    public Vector3 m_pos;
    public float m_time;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private RandomEvent m_activeEvent;
    private float m_lastUpdate;

    private void Awake() => instance = this;

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent template = m_events.FirstOrDefault(e => e.m_name == name);
        if (template == null) return;
        m_activeEvent = new RandomEvent { m_name = template.m_name, m_duration = template.m_duration, m_startMessage = template.m_startMessage, m_pos = pos };
        m_lastUpdate = Time.time;
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, template.m_startMessage);
    }

    public RandomEvent GetActiveEvent() => m_activeEvent;

    private void Update()
    {
        if (m_activeEvent == null) return;
        m_activeEvent.m_time += Time.time - m_lastUpdate;
        m_lastUpdate = Time.time;
        if (m_activeEvent.m_time < m_activeEvent.m_duration) return;
        Console.WriteLine("[Game] Random event '" + m_activeEvent.m_name + "' ended.");
        m_activeEvent = null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    private void Awake() => instance = this;

    /// <summary>
    /// Only prints to the console and ignores amount and icon, whereas the game draws the message
    /// on its HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => Console.WriteLine("[HUD " + type + "] " + text);
}

public class UIGroupHandler : MonoBehaviour
{
    public int m_groupPriority;
}

// ---------------- Status effects ----------------

public class StatusEffect : ScriptableObject
{
    /// <summary>Seconds the effect lasts by itself; 0 keeps it until it is removed.</summary>
    public float m_ttl;

    public int NameHash() => name.GetStableHashCode();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Dictionary<string, float> m_endTimes = new Dictionary<string, float>();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, long attackerID = 0)
    {
        if (!m_statusEffects.Any(s => s.name == statusEffect.name)) m_statusEffects.Add(statusEffect);
        // In this stub resetTime is ignored and the shared effect object itself is stored, so an
        // effect with a lifetime gets a new end time on every add. The game adds a copy per
        // character and renews an existing effect only when asked.
        if (statusEffect.m_ttl > 0f) m_endTimes[statusEffect.name] = Time.time + statusEffect.m_ttl;
        return statusEffect;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffects().Any(s => s.NameHash() == nameHash);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => m_statusEffects.RemoveAll(s => s.name == se.name) > 0;
    public void RemoveAllStatusEffects(bool quiet = false) => m_statusEffects.Clear();

    /// <summary>An effect with a lifetime of its own ends when that runs out.</summary>
    public List<StatusEffect> GetStatusEffects()
    {
        m_statusEffects.RemoveAll(s => m_endTimes.TryGetValue(s.name, out float end) && Time.time >= end);
        return m_statusEffects;
    }
}

// ---------------- Items ----------------

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            Material,
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Tool
        }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    protected override void OnCloned()
    {
        base.OnCloned();
        m_itemData = m_itemData.Clone();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public class Inventory
{
    private const int Slots = 32;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Adds the prefab's item, filling partial stacks first; false, adding nothing, when it doesn't fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
        int max = template.m_shared.m_maxStackSize;
        List<ItemDrop.ItemData> partial = m_inventory.Where(i => i.m_shared == template.m_shared && i.m_stack < max).ToList();
        int room = partial.Sum(i => max - i.m_stack) + (Slots - m_inventory.Count) * max;
        if (amount > room) return false;
        foreach (ItemDrop.ItemData stack in partial)
        {
            int add = Math.Min(amount, max - stack.m_stack);
            stack.m_stack += add;
            amount -= add;
        }
        while (amount > 0)
        {
            ItemDrop.ItemData stack = template.Clone();
            stack.m_stack = Math.Min(amount, max);
            stack.m_equipped = false;
            amount -= stack.m_stack;
            m_inventory.Add(stack);
        }
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, stack.m_stack);
            stack.m_stack -= take;
            amount -= take;
            if (stack.m_stack == 0) m_inventory.Remove(stack);
        }
    }
}

// ---------------- Building ----------------

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class EffectList
{
    /// <summary>
    /// Spawns nothing and returns an empty array, whereas the game instantiates the list's effect
    /// prefabs.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentZDOID = default) => new GameObject[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public Sprite m_icon;
    public EffectList m_placeEffect = new EffectList();
    public bool m_canRotate;
    public Requirement[] m_resources = new Requirement[0];
    private long m_creator;

    public void SetCreator(long uid, PlatformUserID platformUserID)
    {
        m_creator = uid;
        GetComponent<ZNetView>()?.GetZDO()?.Set("creator", uid);
    }

    public long GetCreator() => m_creator;
}

/// <summary>
/// Empty in this stub, whereas the game's component handles structural support and damage of built
/// pieces.
/// </summary>
public class WearNTear : MonoBehaviour
{
}

// ---------------- Characters ----------------

public struct DamageTypes
{
    public float m_damage;
    public float m_blunt;
    public float m_slash;
    public float GetTotalDamage() => m_damage + m_blunt + m_slash;
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        PlainsMonsters,
        Boss
    }

    public string m_name = "";
    public Faction m_faction;
    public float m_health = 100f;
    public bool m_tamed;
    protected float m_currentHealth;
    protected int m_level = 1;
    protected SEMan m_seman;

    private void Awake()
    {
        m_seman = new SEMan();
        m_currentHealth = GetMaxHealth();
    }

    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public Faction GetFaction() => m_faction;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public SEMan GetSEMan() => m_seman;
    public int GetLevel() => m_level;
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health * m_level;
    public void SetHealth(float health) => m_currentHealth = Math.Max(0f, Math.Min(health, GetMaxHealth()));
    public bool IsDead() => m_currentHealth <= 0f;

    /// <summary>A creature's level multiplies its health, and it starts full.</summary>
    public void SetLevel(int level)
    {
        m_level = level;
        m_currentHealth = GetMaxHealth();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        SetHealth(m_currentHealth - hit.GetTotalDamage());
        if (!IsDead()) return;
        Console.WriteLine("[Game] " + (m_name != "" ? m_name : name) + " died.");
        if (!IsPlayer()) Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null) item.m_equipped = false;
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly List<Piece> m_availablePieces = new List<Piece>();
    private bool m_noPlacementCost;
    private Vector3 m_spawnPoint;
    private GameObject m_placementGhost;
    internal PieceTable m_buildPieces;
    internal Piece m_selectedPiece;

    /// <summary>
    /// Fixed in this stub, whereas the game reads the id from the player's network object.
    /// </summary>
    public long GetPlayerID() => 1;
    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? default;
    internal List<Piece> AvailablePieces => m_availablePieces;
    internal void SetSpawnPoint(Vector3 point) => m_spawnPoint = point;
    internal void SetNoPlacementCost(bool value) => m_noPlacementCost = value;

    /// <summary>
    /// In this stub, the player moves at once and the call always succeeds. The game refuses while
    /// a teleport is running or cooling down, and moves the player after a delay.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;

    /// <summary>Learns each hammer piece whose materials the player carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKnownRecipesList()
    {
        // In this stub, a piece is learned only while its materials are in the inventory. The game
        // learns it from materials the player has ever picked up, even after they are gone.
        if (m_buildPieces != null)
        {
            foreach (Piece piece in m_buildPieces.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p != null && p.m_resources.Length > 0))
            {
                if (piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) > 0)) m_knownRecipes.Add(piece.m_name);
            }
        }
        UpdateAvailablePiecesList();
    }

    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces == null) return;
        foreach (GameObject prefab in m_buildPieces.m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null && m_knownRecipes.Contains(piece.m_name)) m_availablePieces.Add(piece);
        }
    }

    public bool HaveRequirements(Piece piece) =>
        m_noPlacementCost || piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier);
    }

    /// <summary>The ghost shows where the selected piece would go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        if (m_selectedPiece == null) return;
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(m_selectedPiece.gameObject);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = m_selectedPiece.name;
    }

    internal void SelectPiece(Piece piece)
    {
        m_selectedPiece = piece;
        SetupPlacementGhost();
    }

    internal void ClearPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        placed.SetActive(true);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        Console.WriteLine("[Game] Placed " + piece.m_name + " at " + pos + ".");
        return true;
    }
}
