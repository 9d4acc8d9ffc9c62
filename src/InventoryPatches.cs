/*
 * Harmony patches that make the local player's inventory one row taller while the second bar is
 * active, and keep the inventory screen in step. The SetInventorySize prefix takes over the resize
 * and records the gap in AppliedGap. The OnSpawned postfix calls SetInventorySize again when the
 * unlock state or the stored height no longer matches. The UpdateGui postfix then moves the player
 * grid's rows from index 2 down by that gap and labels row 1 with column numbers. When
 * Compat.ExtraSlotsOwnsRows is true, the base game's resize runs instead and the layout reads the
 * gap from CurrentGap.
 */
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SyvaRio
{
    // Replaces the base game's resize for the local player: the vanilla rows plus the second bar,
    // with the gap between the two bars added to the inventory panel.
    [HarmonyPatch(typeof(Player), "SetInventorySize")]
    internal static class PlayerSetInventorySizePatch
    {
        /// <summary>
        /// Returning false skips the base game's method. Returning true lets it run unchanged for
        /// other players, while the mod is disabled, or when the other mod owns the rows.
        /// </summary>
        private static bool Prefix(Player __instance, int rows)
        {
            if (!DualHotbarPlugin.Enabled.Value || __instance != Player.m_localPlayer)
            {
                return true;
            }
            if (Compat.ExtraSlotsOwnsRows)
            {
                return true;
            }

            // Clamped the same way as GetVanillaRows, so the stored "invrows" value stays in 0..9.
            rows = Mathf.Clamp(rows, 0, 9);
            // The migration runs before BarActive, so a character granted the bar here gets the
            // extra row on this same resize.
            DualHotbarPlugin.GrantIfAlreadyUsed(__instance, rows);

            bool active = DualHotbarPlugin.BarActive(__instance);
            // Example: 4 vanilla rows with the bar active gives a height of 5; with the bar
            // inactive the height stays 4.
            int height = rows + (active ? DualHotbarPlugin.ExtraRows : 0);
            __instance.GetInventory().SetHeight(height);
            // Stores the vanilla count rather than the height, so GetVanillaRows never includes
            // the extra row.
            __instance.AddUniqueKeyValue("invrows", rows.ToString());

            float gap = active ? Mathf.Max(0f, DualHotbarPlugin.SeparationGap.Value) : 0f;
            DualHotbarPlugin.AppliedGap = gap;

            InventoryGui gui = InventoryGui.instance;
            gui.SetInventorySize(height);
            // The panel grows by the gap so the shifted rows still fit inside it; the gap is 0
            // while the bar is inactive.
            gui.m_player.sizeDelta = new Vector2(gui.m_player.sizeDelta.x, gui.m_player.sizeDelta.y + gap);

            // Runs after SetHeight, so items are checked against the new grid size.
            __instance.DropInvalidItems();
            return false;
        }
    }

    // After spawning, the inventory is resized if the unlock state changed or the height doesn't match.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerOnSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            if (!DualHotbarPlugin.Enabled.Value || __instance != Player.m_localPlayer)
            {
                return;
            }

            int rows = DualHotbarPlugin.GetVanillaRows(__instance);
            // Read before the grant, so comparing it with active shows whether the grant just
            // happened.
            bool wasActive = DualHotbarPlugin.BarActive(__instance);
            DualHotbarPlugin.GrantIfAlreadyUsed(__instance, rows);
            bool active = DualHotbarPlugin.BarActive(__instance);

            if (Compat.ExtraSlotsOwnsRows)
            {
                // With the other mod owning the rows, only a newly granted bar triggers a resize;
                // the height comparison is skipped there.
                if (active && !wasActive)
                {
                    __instance.SetInventorySize(rows);
                }
            }
            else
            {
                int height = rows + (active ? DualHotbarPlugin.ExtraRows : 0);
                // SetInventorySize goes through the Prefix above, which decides the final height.
                if (__instance.GetInventory().GetHeight() != height)
                {
                    __instance.SetInventorySize(rows);
                }
            }

            SidePanels.Refresh(__instance);
        }
    }

    // Pushes the player grid's rows from the third one down by the gap, and numbers the second bar.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class InventoryGridLayoutPatch
    {
        private const float SecondBarNumberAlpha = 0.5f;

        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> ElementsRef =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        private static void Postfix(InventoryGrid __instance)
        {
            if (!DualHotbarPlugin.BarActive(Player.m_localPlayer))
            {
                return;
            }

            InventoryGui gui = InventoryGui.instance;
            if (gui == null || __instance != gui.m_playerGrid)
            {
                return;
            }

            Inventory inventory = __instance.GetInventory();
            if (inventory == null)
            {
                return;
            }

            int width = inventory.GetWidth();
            int height = inventory.GetHeight();
            // Needs at least three rows; with two or fewer there is no row below the second bar to
            // shift.
            if (width <= 0 || height <= 2)
            {
                return;
            }

            bool extraSlots = Compat.ExtraSlotsOwnsRows;
            // With extra slots present, rows past PlayerRows(height) are left where the other mod
            // puts them.
            int playerRows = extraSlots ? Compat.PlayerRows(height) : height;
            List<InventoryElement> elements = ElementsRef.Invoke(__instance);
            float space = __instance.m_elementSpace;
            // Only the Prefix writes AppliedGap, and it doesn't run when the other mod owns the
            // rows, so the gap is computed live in that case.
            float gap = extraSlots ? DualHotbarPlugin.CurrentGap() : DualHotbarPlugin.AppliedGap;

            for (int i = 0; i < elements.Count; i++)
            {
                // Elements are stored row by row; with a width of 8, i = 13 gives row 1, column 5.
                int row = i / width;
                int col = i - row * width;
                InventoryElement element = elements[i];

                RectTransform rect = row < playerRows ? element.transform as RectTransform : null;
                if (rect != null)
                {
                    // Example: with a space of 70 and a gap of 20, row 1 sits at -70 and row 2 at
                    // -160 instead of -140.
                    float y = -row * space - (row >= 2 ? gap : 0f);
                    Vector2 position = rect.anchoredPosition;
                    if (!Mathf.Approximately(position.y, y))
                    {
                        rect.anchoredPosition = new Vector2(position.x, y);
                    }
                }

                if (row == 1)
                {
                    ApplySecondBarLabel(elements, element, col);
                }
            }

            if (!extraSlots)
            {
                // The root grows by the gap so the last shifted row stays inside it.
                __instance.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height * space + gap);
            }
        }

        // The second bar gets the same numbers as the first, dimmed.
        private static void ApplySecondBarLabel(List<InventoryElement> elements, InventoryElement element, int col)
        {
            Transform binding = element.transform.Find("binding");
            TMP_Text label = binding != null ? binding.GetComponent<TMP_Text>() : null;
            if (label == null)
            {
                return;
            }

            if (!DualHotbarPlugin.ShowSecondBarNumbers.Value)
            {
                label.enabled = false;
                return;
            }

            label.enabled = true;
            string number = (col + 1).ToString();
            if (label.text != number)
            {
                label.text = number;
            }

            Color color = Color.white;
            // elements[col] is the first-row element in the same column, so both bars share a
            // colour apart from alpha.
            Transform firstBinding = col < elements.Count ? elements[col].transform.Find("binding") : null;
            TMP_Text firstLabel = firstBinding != null ? firstBinding.GetComponent<TMP_Text>() : null;
            if (firstLabel != null)
            {
                color = firstLabel.color;
            }
            color.a = SecondBarNumberAlpha;
            label.color = color;
        }
    }
}
