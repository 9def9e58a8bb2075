// Stand-in for the game's own assembly: items and where they are kept (ItemDrop and its
// ItemData, Inventory, ObjectDB, Container).
//
// An Inventory is a real grid: every stack has a slot, stacks fill up to the item's
// m_maxStackSize, and a full grid refuses items. Inventories are written to bytes by prefab name
// and read back through ObjectDB, which is how a Container keeps its contents in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An item prefab, and the item data every stack of that item copies.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A dropped copy in the world gets its own item data; the prefab's stays the template.
    private void Awake()
    {
        if (m_itemData == null)
        {
            m_itemData = new ItemData();
            return;
        }
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(StandIn.World.PrefabNameOf(gameObject));
        }
    }

    /// <summary>One stack of an item: a count, a quality and a slot, over data shared by all stacks.</summary>
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            TwoHandedWeapon = 4,
            Bow = 5,
            Shield = 6,
            Helmet = 7,
            Chest = 8,
            Legs = 9,
            Ammo = 10,
            Trophy = 11,
            Tool = 12,
            Torch = 13,
            Utility = 14,
            Misc = 15
        }

        /// <summary>What every stack of one item has in common. Clones share one instance.</summary>
        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            // The build tool's menu; null for everything but tools like the Hammer.
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own count and slot; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        // An equipped tool stays with its holder, and an empty stack has nothing to give.
        public bool CanRemoveFromStack()
        {
            return m_stack > 0 && !m_equipped;
        }
    }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    // Bumped if the byte layout of Save ever changes.
    private const int SaveVersion = 1;

    private string m_name;
    private Sprite m_bkg;
    // Written by the plug-in through field refs when a hold grows, so they keep these names.
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Called after any change to the contents.</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name ?? string.Empty;
        m_bkg = bkg;
        m_width = Math.Max(0, w);
        m_height = Math.Max(0, h);
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    /// <summary>The live list of stacks; copy it before adding or removing while walking it.</summary>
    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    /// <summary>
    /// How many of an item (by shared name, e.g. "$item_wood") the grid holds, over all stacks.
    /// A quality of -1 counts every quality. The last flag is accepted for the callers' sake; the
    /// stand-in's items have no levels besides quality, so it does not change the count.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchLevel = true)
    {
        int count = 0;
        for (int i = 0; i < m_inventory.Count; i++)
        {
            if (Matches(m_inventory[i], name, quality))
            {
                count += m_inventory[i].m_stack;
            }
        }
        return count;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        for (int i = 0; i < m_inventory.Count; i++)
        {
            if (m_inventory[i].m_gridPos.x == x && m_inventory[i].m_gridPos.y == y)
            {
                return m_inventory[i];
            }
        }
        return null;
    }

    public int GetEmptySlots()
    {
        int used = 0;
        for (int i = 0; i < m_inventory.Count; i++)
        {
            if (InGrid(m_inventory[i].m_gridPos))
            {
                used++;
            }
        }
        return Math.Max(0, m_width * m_height - used);
    }

    /// <summary>Whether the whole stack (or `stack` of it) fits, topping up stacks before new slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null || item.m_shared == null)
        {
            return false;
        }
        int want = stack < 0 ? item.m_stack : stack;
        return want <= Room(item.m_shared, item.m_quality);
    }

    /// <summary>
    /// Adds a stack, all or nothing: it tops up stacks of the same item and quality first, then
    /// takes empty slots. The item itself goes into the grid when it fits in one new slot
    /// untouched; otherwise copies carry the counts. The caller's m_stack is never changed.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || item.m_stack <= 0 || m_inventory.Contains(item))
        {
            return false;
        }
        if (!CanAddItem(item))
        {
            return false;
        }
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        for (int i = 0; i < m_inventory.Count && left > 0; i++)
        {
            ItemDrop.ItemData have = m_inventory[i];
            if (!SameKind(have, item.m_shared, item.m_quality) || have.m_stack >= max)
            {
                continue;
            }
            int take = Math.Min(left, max - have.m_stack);
            have.m_stack += take;
            left -= take;
        }
        while (left > 0)
        {
            Vector2i slot;
            if (!FindEmptySlot(out slot))
            {
                // Room was checked above, so this only happens if the grid changed under us.
                break;
            }
            int take = Math.Min(left, max);
            ItemDrop.ItemData placed = (take == item.m_stack) ? item : item.Clone();
            placed.m_stack = take;
            placed.m_gridPos = slot;
            placed.m_equipped = false;
            m_inventory.Add(placed);
            left -= take;
        }
        Changed();
        return true;
    }

    /// <summary>Adds `amount` of an item prefab, split into stacks of its maximum size.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null || amount <= 0)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = amount;
        item.m_equipped = false;
        if (item.m_dropPrefab == null)
        {
            item.m_dropPrefab = prefab;
        }
        return AddItem(item);
    }

    /// <summary>Adds `amount` of the ObjectDB item with this prefab name ("Wood").</summary>
    public bool AddItem(string prefabName, int amount)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        return prefab != null && AddItem(prefab, amount);
    }

    /// <summary>
    /// Takes `amount` of an item (by shared name) from its stacks, smallest stacks first so the
    /// fewest slots stay part-filled. Takes what there is when there is less.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool matchLevel = true)
    {
        if (amount <= 0)
        {
            return;
        }
        List<ItemDrop.ItemData> stacks = new List<ItemDrop.ItemData>();
        for (int i = 0; i < m_inventory.Count; i++)
        {
            if (Matches(m_inventory[i], name, itemQuality))
            {
                stacks.Add(m_inventory[i]);
            }
        }
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        bool changed = false;
        for (int i = 0; i < stacks.Count && amount > 0; i++)
        {
            ItemDrop.ItemData s = stacks[i];
            int take = Math.Min(amount, s.m_stack);
            s.m_stack -= take;
            amount -= take;
            changed = true;
            if (s.m_stack <= 0)
            {
                m_inventory.Remove(s);
            }
        }
        if (changed)
        {
            Changed();
        }
    }

    /// <summary>Takes this very stack out of the grid; false when it is not in it.</summary>
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        if (m_inventory.Count == 0)
        {
            return;
        }
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Writes every stack by prefab name, with its count, quality, slot and equip flag.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_inventory.Count);
        for (int i = 0; i < m_inventory.Count; i++)
        {
            ItemDrop.ItemData item = m_inventory[i];
            pkg.Write(PrefabNameOf(item));
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
        }
    }

    /// <summary>
    /// Replaces the contents with what Save wrote. Items are made again from their ObjectDB
    /// prefabs; one whose prefab is unknown is left out. A stack keeps its slot when that slot is
    /// in the grid and free, else takes the first free one, else keeps its old slot so nothing
    /// is lost from a grid smaller than the one it was saved from.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int version = pkg.ReadInt();
        if (version != SaveVersion)
        {
            Changed();
            return;
        }
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            int quality = pkg.ReadInt();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null)
            {
                System.Console.Error.WriteLine("Inventory " + m_name + ": unknown item prefab '" + prefabName + "' left out.");
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_equipped = equipped;
            if (item.m_dropPrefab == null)
            {
                item.m_dropPrefab = prefab;
            }
            Vector2i at = new Vector2i(x, y);
            Vector2i free;
            if (!InGrid(at) || GetItemAt(x, y) != null)
            {
                if (FindEmptySlot(out free))
                {
                    at = free;
                }
            }
            item.m_gridPos = at;
            m_inventory.Add(item);
        }
        Changed();
    }

    private static string PrefabNameOf(ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab != null)
        {
            return StandIn.World.PrefabNameOf(item.m_dropPrefab);
        }
        // A stack made by hand without its prefab: find the item by its shared data.
        ObjectDB db = ObjectDB.instance;
        if (db != null && item.m_shared != null)
        {
            for (int i = 0; i < db.m_items.Count; i++)
            {
                ItemDrop d = db.m_items[i] != null ? db.m_items[i].GetComponent<ItemDrop>() : null;
                if (d != null && d.m_itemData != null && d.m_itemData.m_shared != null
                    && (d.m_itemData.m_shared == item.m_shared || d.m_itemData.m_shared.m_name == item.m_shared.m_name))
                {
                    return db.m_items[i].name;
                }
            }
        }
        return item.m_shared != null ? item.m_shared.m_name : string.Empty;
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality)
    {
        return item != null && item.m_shared != null && item.m_shared.m_name == name
            && (quality < 0 || item.m_quality == quality);
    }

    private static bool SameKind(ItemDrop.ItemData have, ItemDrop.ItemData.SharedData shared, int quality)
    {
        return have.m_shared != null && (have.m_shared == shared || have.m_shared.m_name == shared.m_name)
            && have.m_quality == quality;
    }

    // How many more of an item fit: the free room in its stacks plus full stacks in empty slots.
    private int Room(ItemDrop.ItemData.SharedData shared, int quality)
    {
        if (shared == null)
        {
            return 0;
        }
        int max = Math.Max(1, shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        for (int i = 0; i < m_inventory.Count; i++)
        {
            if (SameKind(m_inventory[i], shared, quality))
            {
                room += Math.Max(0, max - m_inventory[i].m_stack);
            }
        }
        return room;
    }

    private bool InGrid(Vector2i p)
    {
        return p.x >= 0 && p.y >= 0 && p.x < m_width && p.y < m_height;
    }

    // Row by row from the top left, as the grid fills on screen.
    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
            }
        }
        slot = new Vector2i(-1, -1);
        return false;
    }

    private void Changed()
    {
        if (m_onChanged != null)
        {
            m_onChanged();
        }
    }
}

/// <summary>Every item prefab, looked up by prefab name.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();

    // Rebuilt when m_items has changed since the last lookup, since Jotunn adds to the list itself.
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private int m_indexedCount = -1;

    private void Awake()
    {
        instance = this;
        UpdateItemHashes();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        GameObject prefab;
        if (m_indexedCount != m_items.Count)
        {
            UpdateItemHashes();
        }
        if (m_itemByHash.TryGetValue(hash, out prefab) && prefab != null)
        {
            return prefab;
        }
        // A name missed may be an item swapped in at the same count; index again once.
        UpdateItemHashes();
        return m_itemByHash.TryGetValue(hash, out prefab) ? prefab : null;
    }

    /// <summary>Indexes m_items by name hash and points each item's data back at its prefab.</summary>
    public void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        for (int i = 0; i < m_items.Count; i++)
        {
            GameObject go = m_items[i];
            if (go == null)
            {
                continue;
            }
            m_itemByHash[go.name.GetStableHashCode()] = go;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_dropPrefab == null)
            {
                drop.m_itemData.m_dropPrefab = go;
            }
        }
        m_indexedCount = m_items.Count;
    }
}

/// <summary>
/// A chest. Awake makes its Inventory at m_width by m_height and fills it from the ZDO's "items"
/// bytes; the private Save writes it back. While loaded it also picks up bytes that someone else
/// wrote to its ZDO, so it never overwrites them with stale contents.
/// </summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;

    private Inventory m_inventory;
    private ZNetView m_nview;
    // The bytes last read from or written to the ZDO, to notice writes made past this container.
    private byte[] m_seenData;
    private bool m_loading;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null)
        {
            m_nview = GetComponentInParent<ZNetView>();
        }
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        // As the game's container does, every change to the contents is written to the ZDO, so
        // the saved state holds it once this container unloads.
        m_inventory.m_onChanged = OnContainerChanged;
        Load();
    }

    private void OnContainerChanged()
    {
        if (!m_loading)
        {
            Save();
        }
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        byte[] data = m_nview.GetZDO().GetByteArray("items");
        if (!SameBytes(data, m_seenData))
        {
            Load();
        }
        if (m_autoDestroyEmpty && m_nview.IsOwner() && m_inventory.NrOfItems() == 0 && !IsInUse())
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                scene.Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>Whether the inventory screen has this container open.</summary>
    public bool IsInUse()
    {
        InventoryGui gui = InventoryGui.instance;
        return gui != null && InventoryGui.IsVisible() && gui.GetCurrentContainer() == this;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player))
        {
            return false;
        }
        InventoryGui gui = InventoryGui.instance;
        if (gui == null)
        {
            return false;
        }
        gui.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : string.Empty)
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    }

    // Writes the contents into the ZDO. The plug-in reaches it by reflection after claiming
    // ownership, so it stays private and keeps its name.
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null)
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        byte[] data = pkg.GetArray();
        m_nview.GetZDO().Set("items", data);
        m_seenData = m_nview.GetZDO().GetByteArray("items");
    }

    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        byte[] data = m_nview.GetZDO().GetByteArray("items");
        m_seenData = data;
        m_loading = true;
        if (data == null || data.Length == 0)
        {
            m_inventory.RemoveAll();
        }
        else
        {
            m_inventory.Load(new ZPackage(data));
        }
        m_loading = false;
    }

    private static bool SameBytes(byte[] a, byte[] b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        if (a == null || b == null || a.Length != b.Length)
        {
            return (a == null || a.Length == 0) && (b == null || b.Length == 0);
        }
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }
}
