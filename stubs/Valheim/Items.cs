// A stand-in for the game's items and what holds, makes and drops them: the item database, items and their
// shared data, inventories, containers, pieces and their tables, stations, recipes and drop tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}

public class StatusEffect : ScriptableObject { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    /// <summary>An item put down in the world: a copy of its prefab holding the item.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() => m_shared.m_icons[m_variant];

        /// <summary>
        /// Every argument but the item is ignored in this stub, so the tooltip is only the
        /// description and the stack's total weight, where the game's tooltip also shows quality,
        /// durability and other stats.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showAll = false) =>
            Localization.instance.Localize(item.m_shared.m_description + "\n$item_weight: " + (item.m_shared.m_weight * item.m_stack).ToString("0.0"));

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }
    }
}

[Serializable]
public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Inventory
{
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width, m_height;

    /// <summary>
    /// The background sprite is ignored in this stub, while the game's inventory keeps it for its
    /// grid.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Onto stacks of the same item with room first, the rest into an empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (RoomFor(item) < item.m_stack) return false;
        foreach (ItemDrop.ItemData stack in Stacks(item))
        {
            int moved = Math.Min(item.m_stack, item.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) return true;
        }
        item.m_gridPos = FreeSlot();
        m_inventory.Add(item);
        return true;
    }

    /// <summary>That many of the prefab's item, in full stacks; nothing is added unless all of it fits.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
        int max = Math.Max(1, template.m_shared.m_maxStackSize);
        int room = Stacks(template).Sum(s => max - s.m_stack) + GetEmptySlots() * max;
        if (room < amount) return false;
        while (amount > 0)
        {
            ItemDrop.ItemData item = template.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, max);
            amount -= item.m_stack;
            AddItem(item);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    private int RoomFor(ItemDrop.ItemData item) =>
        Stacks(item).Sum(s => item.m_shared.m_maxStackSize - s.m_stack) + (HaveEmptySlot() ? item.m_shared.m_maxStackSize : 0);

    private IEnumerable<ItemDrop.ItemData> Stacks(ItemDrop.ItemData item) =>
        m_inventory.Where(s => s.m_shared.m_name == item.m_shared.m_name && s.m_quality == item.m_quality
            && s.m_shared.m_maxStackSize > 1 && s.m_stack < s.m_shared.m_maxStackSize).ToList();

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private Inventory m_inventory;
    private ZNetView m_nview;

    /// <summary>
    /// This stub's inventory starts empty every time and is never saved to or loaded from the ZDO,
    /// unlike the game's container, which keeps its items in its ZDO.
    /// </summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("InUse");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (!IsOwner() || IsInUse() == inUse) return;
        m_nview.GetZDO().Set("InUse", inUse);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private Container m_currentContainer;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The chest's grid beside the player's; the chest is in use while it shows.</summary>
    public void Show(Container container)
    {
        Hide();
        m_currentContainer = container;
        container.SetInUse(true);
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new();
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new();
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new();
    public GameObject m_logPrefab;
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
}
