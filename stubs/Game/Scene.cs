// Stand-in for the game's scenes and the vanilla prefabs the plugin clones or reads. Prefabs are
// kept under an inactive root, so nothing in them wakes until it is instantiated. GameScene is the
// stand-in's own driver: Load is the start scene, EnterWorld the world scene.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

public static class GameScene
{
    private static readonly string[] s_materials =
    {
        "BlackMetal", "Iron", "WolfPelt", "LinenThread", "BarrelRings", "Wood", "Copper", "YggdrasilWood", "JuteRed",
        "JuteBlue", "Lantern", "FragrantBundle", "SpiceMountains", "Honey", "Dandelion", "Cloudberry", "Blueberries",
        "FreezeGland", "Fish12", "TrophySerpent", "AmberPearl", "Bronze", "TrophyUlv", "WolfClaw", "Eitr", "Silver",
        "FlametalNew", "TrophyDvergr", "TrophyGhost", "Crystal", "TrophySGolem", "Wisp", "Mandible", "ProustitePowder",
        "MoltenCore", "CelestialFeather", "FineWood", "Chitin", "LeatherScraps",
    };

    private static readonly string[] s_stations = { "piece_workbench", "piece_artisanstation", "piece_magetable", "piece_preptable", "blackforge" };

    private static Transform s_root;

    /// <summary>The start scene: network, vanilla prefabs, object database, zones, messages, inventory screen.</summary>
    public static void Load()
    {
        s_root = new GameObject("_VanillaPrefabs").transform;
        s_root.gameObject.SetActive(false);
        Make<ZNet>("_ZNet", null);
        var prefabs = new List<GameObject>();
        foreach (string name in s_materials)
            prefabs.Add(Item(name, ItemType.Material, 50));
        foreach (string name in s_stations)
            Prefab(name, typeof(CraftingStation)).GetComponent<CraftingStation>().m_name = "$" + name;
        prefabs.Add(Item("CookedLoxMeat", ItemType.Consumable, 10));
        prefabs.Add(Item("Amber", ItemType.Material, 20));
        GameObject saddle = Item("SaddleLox", ItemType.Material, 1);
        prefabs.Add(saddle);
        prefabs.Add(Staff("StaffShield"));
        GameObject bomb = Bomb();
        prefabs.Add(bomb);
        prefabs.Add(bomb.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile);
        prefabs.Add(SkeletonStaff());
        GameObject hammer = Item("Hammer", ItemType.Tool, 1);
        PieceTable table = ScriptableObject.CreateInstance<PieceTable>();
        table.name = "_HammerPieceTable";
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        prefabs.Add(hammer);
        GameObject banner = Prefab("piece_banner01", typeof(ZNetView), typeof(Piece));
        banner.GetComponent<Piece>().m_name = "$piece_banner01";
        Child(banner, "default", typeof(MeshRenderer), typeof(BoxCollider)).GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        prefabs.Add(banner);
        prefabs.Add(Lox(saddle));
        prefabs.Add(Creature("Seeker", Character.Faction.MistlandsMonsters, 200f));
        prefabs.Add(Creature("Goblin", Character.Faction.PlainsMonsters, 175f));
        prefabs.Add(PlayerPrefab());

        Make<ZNetScene>("_ZNetScene", scene => scene.m_prefabs = prefabs);
        Make<ObjectDB>("_ObjectDB", db => db.m_items = prefabs.FindAll(p => p.GetComponent<ItemDrop>() != null));
        Make<ZoneSystem>("_ZoneSystem", null);
        Make<MessageHud>("_MessageHud", hud =>
        {
            hud.m_messageText = Child(hud.gameObject, "TopLeftMessage", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            hud.m_messageCenterText = Child(hud.gameObject, "CenterMessage", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        });
        Object.Instantiate(InventoryScreen());
    }

    /// <summary>The world scene: its object database wakes as a copy of the loaded one, and the game starts.</summary>
    public static void EnterWorld()
    {
        GameObject loaded = ObjectDB.instance.gameObject;
        Object.Instantiate(loaded);
        Object.Destroy(loaded);
        new GameObject("_Game").AddComponent<Game>();
    }

    private static T Make<T>(string name, Action<T> setup) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        setup?.Invoke(component);
        go.SetActive(true);
        return component;
    }

    private static GameObject Prefab(string name, params Type[] components) => Child(s_root.gameObject, name, components);

    /// <summary>Placed before its components are added, so none wakes under an inactive parent.</summary>
    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name, Array.FindAll(components, t => t == typeof(RectTransform)));
        go.transform.SetParent(parent.transform, false);
        foreach (Type type in components)
        {
            if (type != typeof(RectTransform))
                go.AddComponent(type);
        }
        return go;
    }

    private static EffectList Effects(GameObject prefab) =>
        new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };

    private static GameObject Model(GameObject parent, string name, float size)
    {
        GameObject model = Child(parent, name, typeof(MeshFilter), typeof(MeshRenderer));
        model.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one * size) };
        model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        return model;
    }

    private static GameObject Item(string name, ItemType type, int stack)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(ItemDrop));
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { new Sprite { name = name } };
        if (type == ItemType.Consumable)
            shared.m_food = shared.m_foodStamina = shared.m_foodBurnTime = shared.m_foodRegen = 10f;
        Model(Child(go, "attach"), "model", 0.2f);
        return go;
    }

    private static GameObject Staff(string name)
    {
        GameObject go = Item(name, ItemType.TwoHandedWeapon, 1);
        Model(Child(go, "attach_back"), "model", 1.4f);
        return go;
    }

    private static GameObject Bomb()
    {
        GameObject go = Item("BombOoze", ItemType.OneHandedWeapon, 20);
        Model(Child(go, "attach_back"), "model", 0.2f);
        GameObject projectile = Prefab("bomb_projectile", typeof(ZNetView), typeof(Projectile));
        Model(projectile, "model", 0.2f);
        Attack attack = go.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        attack.m_attackProjectile = projectile;
        attack.m_consumeItem = true;
        return go;
    }

    /// <summary>Its attach holds the staff's mesh, a purple glow and a warm torch flame.</summary>
    private static GameObject SkeletonStaff()
    {
        GameObject go = Staff("StaffSkeleton");
        Transform attach = go.transform.Find("attach");
        Glow(attach.gameObject, "fx_glow", new Color(0.6f, 0.2f, 0.7f), 0.05f);
        Glow(attach.gameObject, "fx_torch", new Color(1f, 0.5f, 0.1f), 0.1f);
        return go;
    }

    private static void Glow(GameObject parent, string name, Color color, float height)
    {
        GameObject fx = Child(parent, name, typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        fx.transform.localPosition = new Vector3(0f, height, 0f);
        ParticleSystem.MainModule main = fx.GetComponent<ParticleSystem>().main;
        main.startColor = new ParticleSystem.MinMaxGradient(color);
    }

    private static GameObject Creature(string name, Character.Faction faction, float health)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(Character), typeof(MonsterAI));
        Character character = go.GetComponent<Character>();
        character.m_name = "$enemy_" + name.ToLowerInvariant();
        character.m_faction = faction;
        character.m_health = health;
        return go;
    }

    /// <summary>A "Mount" point, and the saddle "Sadel" with its renderer, shown only when saddled.</summary>
    private static GameObject Lox(GameObject saddleItem)
    {
        GameObject go = Creature("Lox", Character.Faction.PlainsMonsters, 1000f);
        GameObject ragdoll = Prefab("lox_ragdoll", typeof(Ragdoll));
        ragdoll.GetComponent<Ragdoll>().m_removeEffect = Effects(Prefab("vfx_corpse_destruction_medium"));
        go.GetComponent<Character>().m_deathEffects = Effects(ragdoll);
        go.GetComponent<Character>().m_runSpeed = 6f;
        Tameable tameable = go.AddComponent<Tameable>();
        tameable.m_saddleItem = saddleItem.GetComponent<ItemDrop>();
        Child(go, "Mount");
        GameObject sadel = Child(go, "Sadel", typeof(Sadle));
        Child(sadel, "saddle", typeof(SkinnedMeshRenderer));
        sadel.SetActive(false);
        tameable.m_saddle = sadel.GetComponent<Sadle>();
        return go;
    }

    private static GameObject PlayerPrefab()
    {
        GameObject go = Prefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(ZSyncAnimation), typeof(VisEquipment), typeof(Player));
        Player player = go.GetComponent<Player>();
        player.m_name = "Player";
        player.m_faction = Character.Faction.Players;
        player.m_rightHand = Child(Child(go, "Visual"), "RightHand").transform;
        return go;
    }

    private static GameObject InventoryScreen()
    {
        GameObject go = Prefab("InventoryGui", typeof(RectTransform), typeof(InventoryGui));
        InventoryGui gui = go.GetComponent<InventoryGui>();
        GameObject root = Child(go, "root", typeof(RectTransform));
        gui.m_inventoryRoot = (RectTransform)root.transform;
        gui.m_playerGrid = Panel(root, "Player", "PlayerGrid");
        gui.m_containerGrid = Panel(root, "Container", "ContainerGrid");
        GameObject element = Prefab("InventoryElement", typeof(RectTransform), typeof(UITooltip));
        foreach (string part in new[] { "icon", "equiped", "queued", "durability", "binding", "quality", "selected", "noteleport", "foodicon" })
            Child(element, part, typeof(RectTransform), typeof(Image));
        Child(element, "amount", typeof(RectTransform), typeof(TextMeshProUGUI));
        gui.m_playerGrid.m_elementPrefab = gui.m_containerGrid.m_elementPrefab = element;
        return go;
    }

    /// <summary>A decorated background with a title and a grid.</summary>
    private static InventoryGrid Panel(GameObject root, string name, string gridName)
    {
        GameObject panel = Child(root, name, typeof(RectTransform), typeof(Image));
        ((RectTransform)panel.transform).sizeDelta = new Vector2(600f, 350f);
        Image background = panel.GetComponent<Image>();
        background.sprite = new Sprite { name = "panel_bkg" };
        background.type = Image.Type.Sliced;
        Child(panel, name + "Name", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = "$inventory_" + name.ToLowerInvariant();
        GameObject grid = Child(panel, gridName, typeof(RectTransform), typeof(InventoryGrid));
        ((RectTransform)grid.transform).sizeDelta = new Vector2(560f, 280f);
        return grid.GetComponent<InventoryGrid>();
    }
}
