/*
 * Checks how the inventory screen lays out the player grid once the bar is owned, and where the
 * side panels end up. The grid's private element list is read through Harmony's Traverse, taking
 * the elements as eight per row. The Armor panel's position is compared with its authored value
 * across purchase, repeated spawns and the spawn of a character without the bar.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

public class InventoryScreenTests
{
    private static RectTransform Armor => (RectTransform)InventoryGui.instance.m_player.Find("Armor");

    [Fact]
    public void WithTheBarTheThirdRowSitsOneGapLowerAndTheSecondRowIsNumbered()
    {
        Play.WithBar();
        Play.Run("frames 1");
        List<InventoryElement> elements = Traverse.Create(InventoryGui.instance.m_playerGrid).Field("m_elements").GetValue<List<InventoryElement>>();
        TMP_Text Label(int i) => elements[i].transform.Find("binding").GetComponent<TMP_Text>();

        // Elements 8 and 16 start rows 1 and 2. Row 1 sits one 70-unit step down, while row 2 sits
        // at 2 × 70 + 20 = 160, so one extra 20-unit gap lies between them. The grid root likewise
        // is 5 × 70 + 20 = 370 tall.
        Assert.Equal(-70f, ((RectTransform)elements[8].transform).anchoredPosition.y);
        Assert.Equal(-160f, ((RectTransform)elements[16].transform).anchoredPosition.y);
        Assert.Equal(370f, InventoryGui.instance.m_playerGrid.m_gridRoot.sizeDelta.y);
        for (int column = 0; column < 8; column++)
        {
            // Each label on the second row shows its column number from 1 to 8 at half alpha, with
            // the same green as the first row's label above it.
            TMP_Text label = Label(8 + column);
            Assert.True(label.enabled);
            Assert.Equal((column + 1).ToString(), label.text);
            Assert.Equal(0.5f, label.color.a);
            Assert.Equal(Label(column).color.g, label.color.g);
        }
    }

    [Fact]
    public void TheSidePanelsMoveDownOnceAndBackForACharacterWithoutTheBar()
    {
        Play.NewGame();
        float authored = Armor.anchoredPosition.y;

        // After the purchase and two more spawns the Armor panel has moved down 160 only once, not
        // once per spawn.
        Play.Run("spawn", "globalkey defeated_gdking", "coins 2000", "buy Second Hotbar", "spawn", "spawn");
        Assert.Equal(authored - 160f, Armor.anchoredPosition.y);

        // When another player without the bar spawns, the panel goes back to its authored
        // position.
        new GameObject("Other", typeof(RectTransform)).AddComponent<Player>().OnSpawned();
        Assert.Equal(authored, Armor.anchoredPosition.y);
    }
}
