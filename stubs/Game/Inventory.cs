// Stand-in for the game's inventory and items (Inventory, ItemDrop.ItemData, Vector2i).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Torch,
            Tool, Helmet, Chest, Legs, Shoulder, Utility, Ammo, Trophy, Misc,
        }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private int m_height;

    public Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public void SetHeight(int height)
    {
        m_height = height;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    // The hotbar is the first row.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetBoundItems(List<ItemDrop.ItemData> bound)
    {
        bound.Clear();
        bound.AddRange(m_inventory.Where(item => item.m_gridPos.y == 0));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetHotbar(bool includeEmpty)
    {
        if (!includeEmpty)
        {
            return m_inventory.Where(item => item.m_gridPos.y == 0).OrderBy(item => item.m_gridPos.x).ToList();
        }
        return Enumerable.Range(0, m_width).Select(x => GetItemAt(x, 0)).ToList();
    }

    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    // Stacks onto items of the same name first, then takes the first free cell.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(other => other.m_shared.m_name == item.m_shared.m_name))
        {
            int moved = System.Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        for (int y = 0; y < m_height && item.m_stack > 0; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    item.m_gridPos = new Vector2i(x, y);
                    m_inventory.Add(item);
                                return true;
                }
            }
        }
        return item.m_stack == 0;
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        m_inventory.Remove(item);
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(item => item.m_shared.m_name == name).ToList())
        {
            int taken = System.Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0)
            {
                m_inventory.Remove(item);
            }
        }
    }

    // Where the game saves and redraws after a change; the stand-in's views read the inventory every
    // frame.
    private void Changed(bool dropped, bool changed)
    {
    }
}
