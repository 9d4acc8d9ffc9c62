/*
 * Checks that items on inventory row 1 stay in place through quick stack, sort and store all once
 * the second bar is bought, while items on other rows leave. Without the bar, row 1 items leave as
 * well. Each test starts a new game through Play and drives it with command lines.
 */
using System.Linq;
using QuickStackStore;
using Xunit;

public class QuickStackTests
{
    /// <summary>
    /// Gives the item name at grid cell (x, y), or null when that cell is empty.
    /// </summary>
    private static string At(Player player, int x, int y) => player.GetInventory().GetItemAt(x, y)?.m_shared.m_name;

    [Fact]
    public void AQuickStackLeavesTheSecondBarsItemsInPlace()
    {
        Player player = Play.WithBar();

        Play.Run("item Wood Material 2 1", "item Stone Material 3 2", "chest Wood Material", "chest Stone Material", "quickstack");

        Assert.Equal("Wood", At(player, 2, 1));
        // Row 2 is outside the bar, so the stone goes to its chest.
        Assert.Null(At(player, 3, 2));
    }

    [Fact]
    public void WithoutTheBarNothingIsHeldBack()
    {
        Player player = Play.NewGame();

        Play.Run("spawn", "item Wood Material 2 1", "chest Wood Material", "quickstack");

        // The same wood that stays with the bar is stored when no bar was bought.
        Assert.Null(At(player, 2, 1));
    }

    [Fact]
    public void SortLeavesTheSecondBarOutOfItsSlots()
    {
        Player player = Play.WithBar();
        Play.Run("item Wood Material 2 1", "item Stone Material 3 3", "item Resin Material 0 4");

        // Sort may not place anything on row 1.
        Assert.DoesNotContain(SortModule.GetAllowedSlots(player.GetInventory()), slot => slot.y == 1);
        Play.Run("sort");
        Assert.Equal(new[] { "Wood" }, player.GetInventory().GetAllItems().Where(item => item.m_gridPos.y == 1).Select(item => item.m_shared.m_name));
        // Sorting moves the resin from row 4 into the first slot, while the wood stays alone on
        // row 1.
        Assert.Equal("Resin", At(player, 0, 0));
    }

    [Fact]
    public void StoreAllTakesTheSecondBarOnlyWithTheOverride()
    {
        Player player = Play.WithBar();
        Play.Run("item Wood Material 2 1", "item Stone Material 3 2", "storeall");
        Assert.Equal("Wood", At(player, 2, 1));
        Assert.Null(At(player, 3, 2));

        Inventory chest = UnityEngine.Object.FindObjectsOfType<Container>()[0].GetInventory();
        // The first container found in the scene is the target, and the final true lets the move
        // take row 1 too.
        StoreTakeAllModule.MoveAllItemsInOrder(player, player.GetInventory(), chest, true);
        Assert.Null(At(player, 2, 1));
    }
}
