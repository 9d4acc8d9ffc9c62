// Stand-in for the game's characters (Humanoid, Player): unique keys, custom data, the inventory,
// equipment and the hotbar keys, in the plainest form the plugin relies on.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_dead;
    public bool m_inAttack;
    private readonly Inventory m_inventory = new Inventory(8, 4);
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private readonly Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();

    public Inventory GetInventory() => m_inventory;

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public void AddUniqueKey(string name)
    {
        m_uniques.Add(name);
    }

    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);

    public void AddUniqueKeyValue(string key, string value)
    {
        m_uniqueKeyValues[key] = value;
    }

    // The character enters the world: from now on it is the one this game plays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_localPlayer = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        m_inventory.SetHeight(rows);
        AddUniqueKeyValue("invrows", rows.ToString());
        InventoryGui.instance.SetInventorySize(rows);
        DropInvalidItems();
    }

    // Items that no longer fit the grid fall to the ground.
    public void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            Vector2i pos = item.m_gridPos;
            if (pos.x < 0 || pos.y < 0 || pos.x >= m_inventory.GetWidth() || pos.y >= m_inventory.GetHeight())
            {
                m_inventory.RemoveItem(item);
                System.Console.WriteLine($"[Drop] {item.m_shared.m_name} falls to the ground");
            }
        }
    }

    public bool IsDead() => m_dead;

    public bool InAttack() => m_inAttack;

    public void Message(MessageHud.MessageType type, string msg)
    {
        System.Console.WriteLine($"[Message {type}] {msg}");
    }

    // The hotbar keys 1-8 use the first row.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null)
        {
            UseItem(null, item, false);
        }
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (Slot(item) != 0)
        {
            ToggleEquipped(item);
        }
    }

    private bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item))
        {
            UnequipItem(item, true);
        }
        else
        {
            EquipItem(item, true);
        }
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;

    // One item a slot: what the new item needs is freed first.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        foreach (ItemDrop.ItemData other in m_inventory.GetAllItems())
        {
            if (other != item && other.m_equipped && (Slot(other) & Slot(item)) != 0)
            {
                UnequipItem(other, triggerEquipEffects);
            }
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        item.m_equipped = false;
    }

    // The slots an item takes: 1 the left hand, 2 the right, 3 both; armour has a slot per type;
    // 0 for what is not worn.
    private static int Slot(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                return 1;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                return 2;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                return 3;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
                return 4 << (int)item.m_shared.m_itemType;
            default:
                return 0;
        }
    }
}
