// Stand-in for the game's world: the prefabs, the managers and the players that a loaded world
// holds, on flat ground. Its networked objects are kept in worlds/world.json across restarts.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

internal static class World
{
    private const string SavePath = "worlds/world.json";
    private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    internal static Player OtherPlayer;

    /// <summary>Loads the world as the game does after the plugins: the scene, then the players.</summary>
    internal static void Load()
    {
        PieceTable hammerTable = GameObject.Asset("_HammerPieceTable").AddComponent<PieceTable>();
        Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
        Item("Stone", ItemDrop.ItemData.ItemType.Material, 50);
        Item("Resin", ItemDrop.ItemData.ItemType.Material, 50);
        Item("Coins", ItemDrop.ItemData.ItemType.Material, 999);
        Item("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        Item("Bow", ItemDrop.ItemData.ItemType.Bow, 1);
        Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 1);
        Item("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 1);
        Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1).m_itemData.m_shared.m_buildPieces = hammerTable;
        // The hammer table gets this single wall, while the game's hammer lists every buildable
        // piece.
        hammerTable.m_pieces.Add(WoodWall());
        Creature("Greyling", 40f, Character.Faction.ForestMonsters);
        Creature("Troll", 600f, Character.Faction.ForestMonsters);
        Creature("Boar", 30f, Character.Faction.AnimalsVeg);

        GameObject root = new GameObject("_GameMain");
        root.SetActive(false);
        ObjectDB db = root.AddComponent<ObjectDB>();
        db.m_items.AddRange(Prefabs.Values.Where(p => p.GetComponent<ItemDrop>() != null));
        foreach (string effect in new[] { "Frost", "Poison", "Tared", "Burning", "Wet", "Smoked", "SE_Rested", "SE_Shield" })
            db.m_StatusEffects.Add(new StatusEffect { name = effect, m_ttl = effect == "Burning" ? 2f : 0f });
        ZNetScene scene = root.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Prefabs.Values);
        scene.m_prefabs.Add(hammerTable.gameObject);
        EnvMan env = root.AddComponent<EnvMan>();
        foreach (string name in new[] { "Clear", "Misty", "Rain", "ThunderStorm", "Snow" }) env.m_environments.Add(new EnvSetup { m_name = name });
        RandEventSystem events = root.AddComponent<RandEventSystem>();
        events.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_duration = 90f, m_startMessage = "The ground is shaking" });
        events.m_events.Add(new RandomEvent { m_name = "foresttrolls", m_duration = 80f, m_startMessage = "The forest is moving..." });
        events.m_events.Add(new RandomEvent { m_name = "skeletons", m_duration = 60f, m_startMessage = "Skeleton surprise!" });
        root.AddComponent<ZNet>();
        root.AddComponent<ZoneSystem>();
        root.AddComponent<Game>();
        root.AddComponent<MessageHud>();
        root.SetActive(true);

        // The local player is built here with a fixed name, spawn point and starting kit, where
        // the game loads the character from its player profile.
        Player.m_localPlayer = MakePlayer("Viking", Vector3.zero, hammerTable);
        Inventory inventory = Player.m_localPlayer.GetInventory();
        inventory.AddItem(Prefabs["Wood"], 20);
        inventory.AddItem(Prefabs["Stone"], 10);
        inventory.AddItem(Prefabs["Coins"], 50);
        inventory.AddItem(Prefabs["Hammer"], 1);
        inventory.AddItem(Prefabs["AxeStone"], 1);
        inventory.AddItem(Prefabs["ShieldWood"], 1);
        inventory.AddItem(Prefabs["HelmetLeather"], 1);
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => i.m_shared.m_name == "AxeStone" || i.m_shared.m_name == "ShieldWood"))
            item.m_equipped = true;
        OtherPlayer = MakePlayer("Bjorn", new Vector3(5f, 0f, 5f), hammerTable);
        Player.m_localPlayer.UpdateKnownRecipesList();
        LoadObjects(scene);
        Console("World loaded.");
    }

    private static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
    {
        GameObject go = GameObject.Asset(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = maxStack };
        drop.m_itemData.m_dropPrefab = go;
        Prefabs[name] = go;
        return drop;
    }

    private static GameObject WoodWall()
    {
        GameObject go = GameObject.Asset("wood_wall_1x1");
        go.layer = 10;
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "Wood wall";
        piece.m_category = Piece.PieceCategory.Building;
        piece.m_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), Vector2.zero, 64f);
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Prefabs["Wood"].GetComponent<ItemDrop>(), m_amount = 1 } };
        go.AddComponent<WearNTear>();
        GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
        mesh.name = "new";
        mesh.transform.SetParent(go.transform, false);
        mesh.transform.localPosition = new Vector3(0f, 1f, 0f);
        mesh.transform.localScale = new Vector3(2f, 2f, 0.2f);
        Material material = new Material(Shader.Find("Custom/Piece")) { name = "woodwall" };
        material.mainTexture = new Texture2D(512, 512) { name = "woodwall_d" };
        mesh.GetComponent<MeshRenderer>().sharedMaterial = material;
        Prefabs[go.name] = go;
        return go;
    }

    private static void Creature(string name, float health, Character.Faction faction)
    {
        GameObject go = GameObject.Asset(name);
        go.AddComponent<ZNetView>();
        Character character = go.AddComponent<Character>();
        character.m_name = name;
        character.m_health = health;
        character.m_faction = faction;
        Prefabs[name] = go;
    }

    private static Player MakePlayer(string name, Vector3 position, PieceTable hammerTable)
    {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        player.m_name = name;
        player.m_faction = Character.Faction.Players;
        player.m_buildPieces = hammerTable;
        player.SetSpawnPoint(position);
        go.AddComponent<PlayerController>();
        go.SetActive(true);
        return player;
    }

    // ---------------- Saved objects ----------------

    private class SavedObject
    {
        public uint Id;
        public int Prefab;
        public float[] Position;
        public float[] Rotation;
        public Dictionary<string, string> Strings;
    }

    /// <summary>Recreates the saved pieces through ZNetScene.CreateObject, as a world load does.</summary>
    private static void LoadObjects(ZNetScene scene)
    {
        // Saved objects come from a JSON file here, while the game reads its world from a binary
        // save.
        if (!File.Exists(SavePath)) return;
        foreach (SavedObject saved in JsonConvert.DeserializeObject<List<SavedObject>>(File.ReadAllText(SavePath)))
        {
            ZDO zdo = new ZDO
            {
                m_uid = new ZDOID { UserID = ZNet.LocalUID, ID = saved.Id },
                m_prefab = saved.Prefab,
                m_persistent = true,
                m_position = new Vector3(saved.Position[0], saved.Position[1], saved.Position[2]),
                m_rotation = new Quaternion(saved.Rotation[0], saved.Rotation[1], saved.Rotation[2], saved.Rotation[3]),
                m_strings = saved.Strings
            };
            ZDO.Adopt(zdo);
            if (scene.CreateObject(zdo) == null) ZDO.All.Remove(zdo);
        }
    }

    internal static void Save()
    {
        // Only the id, prefab, position, rotation and strings of persistent objects are kept,
        // whereas the game's world save stores every kind of object value.
        List<SavedObject> saved = ZDO.All.Where(z => z.m_persistent).Select(z => new SavedObject
        {
            Id = z.m_uid.ID,
            Prefab = z.m_prefab,
            Position = new[] { z.m_position.x, z.m_position.y, z.m_position.z },
            Rotation = new[] { z.m_rotation.x, z.m_rotation.y, z.m_rotation.z, z.m_rotation.w },
            Strings = z.m_strings
        }).ToList();
        Directory.CreateDirectory("worlds");
        File.WriteAllText(SavePath, JsonConvert.SerializeObject(saved, Formatting.Indented));
    }

    internal static void Console(string text) => System.Console.WriteLine("[Game] " + text);
}
