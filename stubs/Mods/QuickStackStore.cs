// Stand-in for the Quick Stack Store mod: a small working replacement whose quick stack, restock,
// store all, sort and quick trash really move, sort and delete the player's items.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace QuickStackStore
{
    [BepInPlugin("sample_dev.quick_stack_store", "Quick Stack Store", "1.0.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
    }

    public static class UserConfig
    {
        // Names of the items the player flagged as trash.
        public static readonly HashSet<string> TrashFlagged = new HashSet<string>();
    }

    internal static class Chests
    {
        internal static IEnumerable<Inventory> Nearby() => Object.FindObjectsOfType<Container>().Select(chest => chest.GetInventory());

        internal static List<ItemDrop.ItemData> Loose(Inventory inventory) => inventory.GetAllItems().Where(item => !item.m_equipped).ToList();
    }

    public static class QuickStackModule
    {
        // Items that a chest already holds go into that chest.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoQuickStack(Player player)
        {
            foreach (Inventory chest in Chests.Nearby())
            {
                foreach (ItemDrop.ItemData item in Chests.Loose(player.GetInventory()))
                {
                    if (chest.CountItems(item.m_shared.m_name) > 0 && chest.AddItem(item))
                    {
                        player.GetInventory().RemoveItem(item);
                    }
                }
            }
        }
    }

    public static class RestockModule
    {
        // Stacks that are not full are topped up from the chests.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoRestock(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                foreach (Inventory chest in Chests.Nearby())
                {
                    int taken = System.Math.Min(item.m_shared.m_maxStackSize - item.m_stack, chest.CountItems(item.m_shared.m_name));
                    chest.RemoveItem(item.m_shared.m_name, taken);
                    item.m_stack += taken;
                }
            }
        }
    }

    public static class StoreTakeAllModule
    {
        // Everything but the equipped items moves, in order; the override moves those too.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MoveAllItemsInOrder(Player player, Inventory fromInventory, Inventory toInventory, bool takeAllOverride = false)
        {
            foreach (ItemDrop.ItemData item in takeAllOverride ? fromInventory.GetAllItems().ToList() : Chests.Loose(fromInventory))
            {
                if (toInventory.AddItem(item))
                {
                    fromInventory.RemoveItem(item);
                }
            }
        }
    }

    public static class SortModule
    {
        // Items by name into the allowed slots, in order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SortInternal(Inventory inventory)
        {
            List<Vector2i> slots = GetAllowedSlots(inventory);
            List<ItemDrop.ItemData> items = inventory.GetAllItems().OrderBy(item => item.m_shared.m_name).ToList();
            for (int i = 0; i < items.Count && i < slots.Count; i++)
            {
                items[i].m_gridPos = slots[i];
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Vector2i> GetAllowedSlots(Inventory inventory)
        {
            List<Vector2i> slots = new List<Vector2i>();
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    slots.Add(new Vector2i(x, y));
                }
            }
            return slots;
        }
    }

    public static class TrashModule
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void QuickTrash(Player player)
        {
            player.GetInventory().GetAllItems().RemoveAll(item => UserConfig.TrashFlagged.Contains(item.m_shared.m_name));
        }
    }
}
