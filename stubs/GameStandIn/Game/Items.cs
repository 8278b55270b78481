// Stand-in for Valheim (assembly_valheim): items, inventories, the item database and chests.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public float m_maxDurability = 100f;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public bool m_pickedUp;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public GameObject m_dropPrefab;

        /// <summary>A copy that shares the item kind's data.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    /// <summary>Puts a stack of the item on the ground at the position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = ZNetScene.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>
    /// Only a slot count is kept here, while Valheim's inventory is a grid where each stack has its
    /// own position.
    /// </summary>
    private readonly int slots;

    public Inventory(int width, int height) => slots = width * height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public bool CanAddItem(GameObject prefab, int stack) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    public bool CanAddItem(ItemDrop.ItemData item, int stack)
    {
        int max = item.m_shared.m_maxStackSize;
        int room = (slots - m_inventory.Count) * max + Stacks(item).Sum(s => max - s.m_stack);
        return room >= stack;
    }

    /// <summary>Adds the stack, topping up stacks of the same kind first; false (and nothing added) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        foreach (var s in Stacks(item))
        {
            int moved = System.Math.Min(left, item.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            var part = item.Clone();
            part.m_stack = System.Math.Min(left, item.m_shared.m_maxStackSize);
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool cheated, bool pickedUp)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        if (prefab == null) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_cheated = cheated;
        item.m_pickedUp = pickedUp;
        item.m_dropPrefab = prefab;
        return AddItem(item) ? item : null;
    }

    /// <summary>Takes an amount off the stack; an emptied stack leaves the inventory.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= System.Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    private IEnumerable<ItemDrop.ItemData> Stacks(ItemDrop.ItemData item) => m_inventory.Where(s =>
        s.m_shared.m_name == item.m_shared.m_name && s.m_quality == item.m_quality && s.m_stack < s.m_shared.m_maxStackSize);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p != null && p.name == name);
}

/// <summary>How an item is crafted: the resources for an amount of it.</summary>
public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public MonoBehaviour m_wagon;

    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_width, m_height);

    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private bool visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.visible;

    /// <summary>Opens the inventory screen, with the chest beside the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container) => visible = true;

    /// <summary>
    /// In this stub Show and Hide only flip the flag, and Show ignores the chest passed to it,
    /// where Valheim opens that chest's inventory beside the player's.
    /// </summary>
    public void Hide() => visible = false;
}
