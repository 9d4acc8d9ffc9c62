/*
 * When the QuickStackStore assembly is loaded, patches its methods by reflection so its operations
 * cannot move items out of row 1 of the local player's inventory. Each method found gets a prefix
 * that calls Hide and a finalizer that calls Restore. Hide pulls row 1's items out of the
 * inventory's item list and remembers their indices; Restore reinserts them after the method
 * returns or throws. The prefix hands its result to the finalizer through Harmony's __state, so
 * only the call that actually hid items restores them. A postfix on GetAllowedSlots also drops row
 * 1 slots from Sort's choices. Methods that cannot be found are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SyvaRio
{
    // Quick Stack Store compat: its quick stack, restock, Take All, sort and
    // quick trash could move the second bar's items, and the bar would stop
    // mapping to the same inventory slots.
    //   - ProtectFromQuickStack ON takes the second bar's items out of the
    //     inventory list for the duration of each QSS operation and puts them
    //     back at their old positions afterwards; Sort also loses the second
    //     bar's row from its allowed slots.
    //   - ProtectFromQuickStack OFF leaves QSS untouched.
    internal static class QuickStackShield
    {
        private const string Namespace = "QuickStackStore.";

        private static bool s_hiding;

        internal static void Install(Harmony harmony)
        {
            // TypeByName searches the loaded assemblies. A null result means the assembly is not
            // loaded, and nothing is patched.
            Type config = AccessTools.TypeByName(Namespace + "UserConfig");
            Assembly assembly = config != null ? config.Assembly : null;
            if (assembly == null)
            {
                DualHotbarPlugin.LogWarning("Quick Stack Store assembly not found; the second bar is not shielded from it");
                return;
            }

            // Counts patched methods for the final log line. Each Wrap adds 1 on success and 0
            // when the method is missing.
            int wrapped = 0;
            wrapped += Wrap(harmony, assembly, "QuickStackModule", "DoQuickStack", nameof(PrefixLocalPlayer));
            wrapped += Wrap(harmony, assembly, "RestockModule", "DoRestock", nameof(PrefixLocalPlayer));
            wrapped += Wrap(harmony, assembly, "StoreTakeAllModule", "MoveAllItemsInOrder",
                nameof(PrefixStore));
            wrapped += Wrap(harmony, assembly, "SortModule", "SortInternal", nameof(PrefixInventory));

            MethodInfo quickTrash = null;
            // QuickTrash is looked up by name across every type in the namespace, and the first
            // match is used.
            foreach (Type type in assembly.GetTypes())
            {
                if (type.Namespace != "QuickStackStore") continue;
                MethodInfo method = type.GetMethod("QuickTrash",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
                    BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (method != null) { quickTrash = method; break; }
            }
            wrapped += WrapMethod(harmony, quickTrash, nameof(PrefixLocalPlayer));

            // keep Sort from placing items in the second bar
            Type sortModule = assembly.GetType(Namespace + "SortModule");
            MethodInfo allowedSlots = sortModule != null
                ? AccessTools.Method(sortModule, "GetAllowedSlots") : null;
            if (allowedSlots != null)
            {
                harmony.Patch(allowedSlots,
                    postfix: new HarmonyMethod(typeof(QuickStackShield), nameof(AllowedSlotsPostfix)));
                wrapped++;
            }
            else
            {
                DualHotbarPlugin.LogWarning("Quick Stack Store sort slot method not found; Sort may place items in the second bar");
            }

            DualHotbarPlugin.LogInfo($"Quick Stack Store: {wrapped} actions shielded from touching the second bar");
        }

        private static int Wrap(Harmony harmony, Assembly assembly, string typeName, string methodName,
            string prefixName)
        {
            Type type = assembly.GetType(Namespace + typeName);
            MethodInfo method = type != null ? AccessTools.Method(type, methodName) : null;
            return WrapMethod(harmony, method, prefixName);
        }

        private static int WrapMethod(Harmony harmony, MethodInfo method, string prefixName)
        {
            if (method == null)
            {
                DualHotbarPlugin.LogWarning($"Quick Stack Store method for '{prefixName}' not found; one action is not shielded");
                return 0;
            }
            // Harmony passes the prefix's out __state to the finalizer's __state, which ties each
            // hide to its restore.
            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(QuickStackShield), prefixName),
                finalizer: new HarmonyMethod(typeof(QuickStackShield), nameof(RestoreFinalizer)));
            return 1;
        }

        private static void PrefixLocalPlayer(out bool __state)
        {
            __state = Hide();
        }

        // Take All only needs the shield when the player's inventory is the
        // source and no override is set.
        private static void PrefixStore(Inventory fromInventory,
            bool takeAllOverride, out bool __state)
        {
            // Harmony binds these parameters by name, so fromInventory and takeAllOverride must
            // match the patched method's parameter names. Because of short-circuiting, Hide runs
            // only when both checks pass.
            __state = !takeAllOverride && IsPlayerInventory(fromInventory) && Hide();
        }

        private static void PrefixInventory(Inventory inventory, out bool __state)
        {
            // Hide is called only for the local player's inventory; any other inventory leaves
            // __state false.
            __state = IsPlayerInventory(inventory) && Hide();
        }

        // Restore even when the operation threw; the exception passes through.
        private static Exception RestoreFinalizer(bool __state, Exception __exception)
        {
            if (__state) Restore();
            // Returning the exception unchanged rethrows it after the restore; returning null
            // would suppress it.
            return __exception;
        }

        private static void AllowedSlotsPostfix(Inventory inventory, ref List<Vector2i> __result)
        {
            // Slots are removed under the same conditions Hide checks (protection on, bar active)
            // and only for the local player's inventory.
            if (__result != null && IsPlayerInventory(inventory) && DualHotbarPlugin.ProtectFromQuickStack.Value && DualHotbarPlugin.BarActive(Player.m_localPlayer))
                __result.RemoveAll(slot => slot.y == 1);
        }

        private static bool IsPlayerInventory(Inventory inventory)
        {
            Player player = Player.m_localPlayer;
            return inventory != null && player != null && inventory == player.GetInventory();
        }

        private static bool Hide()
        {
            // s_hiding blocks a nested hide. If a shielded method calls another shielded one, the
            // inner prefix gets false, and only the outer finalizer restores.
            if (s_hiding || !DualHotbarPlugin.ProtectFromQuickStack.Value) return false;
            Player player = Player.m_localPlayer;
            if (player == null || !DualHotbarPlugin.BarActive(player)) return false;

            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            s_hidden.Clear();
            for (int i = 0; i < items.Count; i++)
                if (items[i].m_gridPos.y == 1)
                    s_hidden.Add(new KeyValuePair<int, ItemDrop.ItemData>(i, items[i]));
            // With nothing to hide, Hide returns false, so the finalizer skips Restore.
            if (s_hidden.Count == 0) return false;

            // Removing from the highest index down keeps the lower stored indices valid; items at
            // 2 and 5 are removed as 5, then 2.
            for (int i = s_hidden.Count - 1; i >= 0; i--) items.RemoveAt(s_hidden[i].Key);
            s_hiding = true;
            return true;
        }

        private static void Restore()
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory != null)
            {
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                foreach (KeyValuePair<int, ItemDrop.ItemData> entry in s_hidden)
                    items.Insert(Math.Min(entry.Key, items.Count), entry.Value);

                // Calls the non-public Inventory.Changed by reflection, with two false arguments,
                // once the items are back.
                InventoryChanged?.Invoke(inventory, new object[] { false, false });
            }
            // s_hidden is cleared even when no player is found, so a later Hide starts empty.
            s_hidden.Clear();
            s_hiding = false;
        }

        /// <summary>
        /// Pairs of original list index and item, filled by Hide in ascending index order.
        /// </summary>
        private static readonly List<KeyValuePair<int, ItemDrop.ItemData>> s_hidden
            = new List<KeyValuePair<int, ItemDrop.ItemData>>();
        private static readonly MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed");
    }
}
