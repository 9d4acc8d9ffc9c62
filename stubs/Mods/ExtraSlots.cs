// Stand-in for the Extra Slots mod: a small working replacement that adds rows of its own slots
// below the player's rows, sizes the inventory and its background panels, and refreshes the hotbar
// only when asked or once a second.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ExtraSlots
{
    [BepInPlugin("example_author.ExtraSlots", "Extra Slots", "1.0.0")]
    public class ExtraSlots : BaseUnityPlugin
    {
        public static ConfigEntry<bool> fixContainerPosition;

        private void Awake()
        {
            fixContainerPosition = Config.Bind("Panels", "fixContainerPosition", true, "Places the container below the inventory.");
            Harmony harmony = new Harmony("example_author.ExtraSlots");
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetInventorySize)), prefix: new HarmonyMethod(typeof(ExtraSlots), nameof(ResizePrefix)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.OnSpawned)), postfix: new HarmonyMethod(typeof(ExtraSlots), nameof(SpawnPostfix)));
            harmony.Patch(AccessTools.Method(typeof(HotkeyBar), "UpdateIcons"), prefix: new HarmonyMethod(typeof(HotBars.QuickBars.HotkeyBarRefreshGate), "Open"));
        }

        // The mod sizes the inventory itself: the player's rows, then its own slots.
        private static bool ResizePrefix(Player __instance, int rows)
        {
            __instance.AddUniqueKeyValue("invrows", rows.ToString());
            int height = Slots.InventoryHeightFull;
            __instance.GetInventory().SetHeight(height);
            InventoryGui.instance.SetInventorySize(height);
            EquipmentPanel.UpdateEquipmentBackground();
            __instance.DropInvalidItems();
            return false;
        }

        private static void SpawnPostfix(Player __instance)
        {
            __instance.SetInventorySize(Slots.VanillaRows(__instance));
        }
    }

    public static class Slots
    {
        public const int SlotRows = 1;

        public static Player CurrentPlayer => Player.m_localPlayer;

        public static int InventoryHeightPlayer => VanillaRows(CurrentPlayer) + GetExtraRows();

        public static int InventoryHeightFull => InventoryHeightPlayer + SlotRows;

        // Rows added to the player's own grid; other mods raise the count.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetExtraRows() => 0;

        internal static int VanillaRows(Player player)
        {
            return player != null && player.TryGetUniqueKeyValue("invrows", out string text) && int.TryParse(text, out int rows) ? rows : 4;
        }
    }

    public static class EquipmentPanel
    {
        private static RectTransform inventoryBackground;
        private static RectTransform inventoryDarken;
        private static RectTransform inventorySelectedFrame;

        // The panels cover the player panel; the container goes right below it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateEquipmentBackground()
        {
            InventoryGui gui = InventoryGui.instance;
            if (inventoryBackground == null)
            {
                inventoryBackground = Panel(gui, nameof(inventoryBackground));
                inventoryDarken = Panel(gui, nameof(inventoryDarken));
                inventorySelectedFrame = Panel(gui, nameof(inventorySelectedFrame));
            }
            foreach (RectTransform panel in new[] { inventoryBackground, inventoryDarken, inventorySelectedFrame })
            {
                panel.anchorMin = Vector2.zero;
                panel.anchorMax = Vector2.one;
            }
            if (ExtraSlots.fixContainerPosition.Value)
            {
                gui.m_container.pivot = new Vector2(0.5f, 1f);
                gui.m_container.anchoredPosition = new Vector2(0f, gui.m_player.anchoredPosition.y - gui.m_player.sizeDelta.y);
            }
        }

        private static RectTransform Panel(InventoryGui gui, string name)
        {
            GameObject panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(gui.m_player, false);
            return (RectTransform)panel.transform;
        }
    }
}

namespace ExtraSlots.HotBars
{
    public static class QuickBars
    {
        // The hotbar redraws when its revision changes, or once a second.
        public static class HotkeyBarRefreshGate
        {
            private static int s_revision;
            private static int s_drawn = -1;
            private static float s_drawnAt;

            public static void BumpRevision(Humanoid humanoid)
            {
                s_revision++;
            }

            internal static bool Open()
            {
                if (s_drawn == s_revision && Time.unscaledTime - s_drawnAt < 1f)
                {
                    return false;
                }
                s_drawn = s_revision;
                s_drawnAt = Time.unscaledTime;
                return true;
            }
        }
    }
}
