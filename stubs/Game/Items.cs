// Stand-in for the game's items: item data and drops, inventories and containers, the inventory
// screen, the object database with its recipes, and build pieces.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class StatusEffect : ScriptableObject { }

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetView.GetPrefabName(gameObject));
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Puts a stack of the item into the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Tool }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_food, m_foodStamina, m_foodBurnTime, m_foodRegen;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_blockAdrenaline;
            public float m_perfectBlockAdrenaline;
            public float m_movementModifier;
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public bool m_useDurability;
            public bool m_canBeReparied;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        /// <summary>Set from ObjectDB; not saved with the item.</summary>
        [NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A copy that shares the item kind's shared data.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>One line a stat, as the item's tooltip shows them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel)
        {
            SharedData s = item.m_shared;
            var text = new StringBuilder(s.m_description);
            if (s.m_itemType == ItemType.OneHandedWeapon)
                text.Append("\n$item_onehanded");
            if (s.m_itemType == ItemType.TwoHandedWeapon)
                text.Append("\n$item_twohanded");
            text.Append($"\n$item_weight: <color=orange>{s.m_weight}</color>");
            if (s.m_itemType == ItemType.OneHandedWeapon || s.m_itemType == ItemType.TwoHandedWeapon)
            {
                text.Append($"\n$item_blockpower: <color=orange>{s.m_blockPower}</color>");
                text.Append($"\n$item_deflection: <color=orange>{s.m_deflectionForce}</color>");
                text.Append($"\n$item_parrybonus: <color=orange>{s.m_timedBlockBonus}x</color>");
                text.Append($"\n$item_knockback: <color=orange>{s.m_attackForce}</color>");
                text.Append($"\n$item_backstab: <color=orange>{s.m_backstabBonus}x</color>");
            }
            return text.ToString();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    /// <summary>
    /// The name and background sprite are ignored here, though the game's inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void RemoveAll() => m_inventory.Clear();

    /// <summary>Stacks onto an item of the same kind with room, else takes a free slot; false when full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.Find(i => i.m_shared.m_name == item.m_shared.m_name &&
            i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        if (stack != null)
        {
            stack.m_stack += item.m_stack;
            return true;
        }
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (m_inventory.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                    continue;
                item.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(item);
                return true;
            }
        }
        return false;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0)
            m_inventory.Remove(item);
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
                count += item.m_stack;
        }
        return count;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    /// <summary>
    /// Every container starts empty in this stub, unlike the game's container, which also loads its
    /// saved items from its network object on wake.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Opens the container on the inventory screen.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
            return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    [NonSerialized] internal Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    /// <summary>Shows the player's inventory, and the container's beside it when one is given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
        m_currentContainer = container;
        m_containerGrid.m_inventory = container != null ? container.GetInventory() : null;
        m_inventoryRoot.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_currentContainer = null;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    /// <summary>A right click on an item uses it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null)
            Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Points each item's data at its prefab.</summary>
    public void UpdateRegisters()
    {
        foreach (GameObject prefab in m_items)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop != null)
                drop.m_itemData.m_dropPrefab = prefab;
        }
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p != null && p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(p => p != null && p.name.GetStableHashCode() == hash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(r => r.m_item != null && r.m_item.m_itemData.m_shared == item.m_shared);
}
