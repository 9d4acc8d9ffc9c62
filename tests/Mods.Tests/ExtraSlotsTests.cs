/*
 * Checks how the bar works together with the ExtraSlots mod. ExtraSlots has to count the bought
 * row as an extra inventory row on top of its own slot rows. Its background panel and container
 * also have to move one 20-unit gap lower, and the container keeps its place when position fixing
 * is off.
 */
using ExtraSlots;
using UnityEngine;
using Xunit;

public class ExtraSlotsTests
{
    [Fact]
    public void AfterThePurchaseExtraSlotsCountsTheBarRow()
    {
        Player player = Play.WithBar();

        // The bar adds one row to the vanilla four, and ExtraSlots places its slot rows below
        // those five.
        Assert.Equal(1, Slots.GetExtraRows());
        Assert.Equal(5, Slots.InventoryHeightPlayer);
        Assert.Equal(5 + Slots.SlotRows, player.GetInventory().GetHeight());
    }

    [Fact]
    public void ItsPanelsReachOneGapLowerAndTheContainerMovesWhileFixed()
    {
        Play.NewGame();
        Play.Run("spawn");
        InventoryGui gui = InventoryGui.instance;
        // Top gives the container's top edge from its anchored position, pivot and height.
        float Top() => gui.m_container.anchoredPosition.y + (1f - gui.m_container.pivot.y) * gui.m_container.sizeDelta.y;
        // The bar's row makes the panel one slot taller.
        float before = Top() - 70f;

        Play.Run("globalkey defeated_gdking", "coins 2000", "buy Second Hotbar");

        RectTransform background = (RectTransform)gui.m_player.Find("inventoryBackground");
        // The background's lower anchor reaches 20 units below the panel, and the container top
        // drops by the same 20.
        Assert.Equal(-20f, background.anchorMin.y * gui.m_player.sizeDelta.y, 3);
        Assert.Equal(before - 20f, Top(), 3);
        try
        {
            ExtraSlots.ExtraSlots.fixContainerPosition.Value = false;
            float placed = Top();
            // With position fixing off, shrinking the inventory back to four rows leaves the
            // container's top where it was.
            Start.Character.SetInventorySize(4);
            Assert.Equal(placed, Top(), 3);
        }
        finally
        {
            ExtraSlots.ExtraSlots.fixContainerPosition.Value = true;
        }
    }
}
