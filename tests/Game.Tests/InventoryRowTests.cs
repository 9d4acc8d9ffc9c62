/*
 * Checks the one-time decision on spawn that gives an existing character the second hotbar. An
 * item lying below the four vanilla rows, or the bar's saved-row flag, counts as a sign that the
 * bar was used. Only the first spawn decides, and a grant grows the inventory to five rows,
 * records the row count and makes the inventory panel taller.
 */
using Xunit;

public class InventoryRowTests
{
    [Theory]
    [InlineData(4, null)]
    [InlineData(3, "syvario_row")]
    public void ACharacterThatUsedTheBarIsGrantedItOnSpawn(int row, string flag)
    {
        Player player = Play.NewGame();
        if (flag != null)
        {
            // The bar's own flag, with nothing below the vanilla rows.
            player.m_customData[flag] = "0";
        }
        float panel = InventoryGui.instance.m_player.sizeDelta.y;

        string log = Play.Run($"item Axe Tool 0 {row}", "spawn");

        Assert.Contains("Second hotbar granted", log);
        Assert.Equal(5, player.GetInventory().GetHeight());
        Assert.Equal("Axe", player.GetInventory().GetItemAt(0, row)?.m_shared.m_name);
        Assert.True(player.TryGetUniqueKeyValue("invrows", out string rows) && rows == "4");
        // The panel grows by one 70-unit slot row plus 20 more.
        Assert.Equal(panel + 70f + 20f, InventoryGui.instance.m_player.sizeDelta.y);
    }

    [Fact]
    public void TheGrantIsDecidedOnceAndNeedsSignsOfUse()
    {
        Player player = Play.NewGame();

        // This first spawn finds no sign of use, so the grant is refused for good and the
        // character keeps four rows.
        Play.Run("spawn");
        Assert.Equal(4, player.GetInventory().GetHeight());

        // What turns up after the first decision no longer counts.
        string log = Play.Run("item Axe Tool 0 4", "spawn");
        Assert.DoesNotContain("granted", log);
        Assert.False(player.HaveUniqueKey("syvario_unlocked"));
        Assert.Equal(4, player.GetInventory().GetHeight());
    }
}
