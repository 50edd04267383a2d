// Stand-in for the game's items and pieces: item drops and their shared data, inventories, containers
// and the inventory screen, doors, build pieces and piece tables, portals and effect lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Minimal items and pieces. Inventories are flat lists of item data keyed by grid position,
/// containers open in a GUI that only remembers the open container, doors flip a flag, and portals
/// pair every half second by matching the tag string in their ZDOs.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        /// <summary>The item's prefab.</summary>
        public GameObject m_dropPrefab;

        /// <summary>A new stack of the same item sharing its shared data.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_armor;
            public float m_maxDurability = 100f;
            public float m_movementModifier;
            public float m_heatResistanceModifier;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds the item to a stack of the same item with room, else to the first free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        var stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        if (stack != null)
        {
            stack.m_stack += item.m_stack;
            return true;
        }
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return AddItem(item, new Vector2i(x, y));
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Moves the whole stack here through AddItem.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.m_inventory.Contains(item)) return false;
        fromInventory.m_inventory.Remove(item);
        if (AddItem(item)) return true;
        fromInventory.m_inventory.Add(item);
        return false;
    }

    /// <summary>Moves up to amount of the stack to the slot x, y through AddItem.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.m_inventory.Contains(item) || amount <= 0) return false;
        amount = Math.Min(amount, item.m_stack);
        var moved = item.Clone();
        moved.m_stack = amount;
        if (!AddItem(moved, new Vector2i(x, y))) return false;
        fromInventory.RemoveItem(item, amount);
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

    public override string ToString() => m_name;
}

public class Container : MonoBehaviour
{
    public int m_width = 5;
    public int m_height = 2;
    private Inventory m_inventory;

    private void Awake() { m_inventory = new Inventory(gameObject.name, m_width, m_height); }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Opens this container in the inventory screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Character character, bool hold, bool alt)
    {
        if (hold || InventoryGui.instance == null) return false;
        // Opens with no privacy, ownership or in-use check, which the game applies before showing
        // a container.
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;

    private void Awake() { instance = this; }
    public void Show(Container container) => m_currentContainer = container;
    public void Hide() => m_currentContainer = null;
    public bool IsContainerOpen() => m_currentContainer != null;
}

public class Door : MonoBehaviour
{
    private bool m_open;

    /// <summary>Opens a closed door and closes an open one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Character character, bool hold, bool alt)
    {
        if (hold) return false;
        // Toggles with no key or lock check, unlike the game's doors, which can refuse to open a
        // locked door.
        m_open = !m_open;
        return true;
    }

    public bool IsOpen() => m_open;
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public string m_description = "";
    public string m_category = "Misc";
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates each enabled effect (of the variant, when one is given) at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawner = default)
    {
        var created = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)) continue;
            // The follow flag and the spawner id are ignored here; only the attach flag and the
            // scale change the created instances.
            var go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            go.transform.localScale = go.transform.localScale * scale;
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class TeleportWorld : MonoBehaviour
{
    public GameObject m_target_found;
    public EffectList m_connected = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) ZDOMan.instance.AddPortal(m_nview.GetZDO());
        InvokeRepeating("UpdatePortal", 0.5f, 0.5f);
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag", "") : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tag", text);
    }

    /// <summary>Vanilla pairing: the target glow shows while another portal carries the same tag.</summary>
    private void UpdatePortal()
    {
        if (m_nview == null || !m_nview.IsValid() || ZDOMan.instance == null) return;
        string tag = GetText();
        bool found = ZDOMan.instance.GetPortals().Values.SelectMany(l => l)
            .Any(z => z != m_nview.GetZDO() && z.GetString("tag", "") == tag);
        if (m_target_found != null) m_target_found.SetActive(found);
    }
}
