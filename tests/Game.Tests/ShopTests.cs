/*
 * Checks the sale of the second hotbar at Haldor. The offer appears only once the world key is
 * set, and a purchase costs 2000 coins, unlocks the bar and grows the inventory. A purchase with
 * too few coins changes nothing, and in Spanish both the item name and the message are translated.
 */
using Xunit;

public class ShopTests
{
    [Fact]
    public void BuyingTheBarAtHaldorUnlocksItAndGrowsTheInventory()
    {
        Player player = Play.NewGame();
        // The 2500 coins leave 500 after the 2000-coin purchase, which is checked below.
        Play.Run("spawn", "globalkey defeated_gdking", "coins 2500");
        Assert.Contains("Second Hotbar: 2000 coins", Play.Run("shop"));

        string log = Play.Run("buy Second Hotbar");

        Assert.Contains("[Message Center] Second hotbar unlocked", log);
        Assert.True(player.HaveUniqueKey("syvario_unlocked"));
        Assert.Equal(500, player.GetInventory().CountItems("Coins"));
        Assert.Equal(5, player.GetInventory().GetHeight());
        // Once the bar is bought, the shop no longer offers it.
        Assert.DoesNotContain("Second Hotbar", Play.Run("shop"));
    }

    [Fact]
    public void WithoutTheWorldKeyHaldorDoesNotOfferIt()
    {
        Player player = Play.NewGame();
        string shop = Play.Run("spawn", "coins 2500", "shop");

        Assert.Contains("Sack", shop);
        Assert.DoesNotContain("Second Hotbar", shop);
        // Trying to buy an item that is not offered leaves the bar locked.
        Play.Run("buy Second Hotbar");
        Assert.False(player.HaveUniqueKey("syvario_unlocked"));
    }

    [Fact]
    public void ShortOfCoinsNothingIsUnlocked()
    {
        Player player = Play.NewGame();

        // 1999 coins is one short of the price, so the coins, the unlock key and the inventory
        // height all stay as they were.
        string log = Play.Run("spawn", "globalkey defeated_gdking", "coins 1999", "buy Second Hotbar");

        Assert.Contains("Not enough coins", log);
        Assert.False(player.HaveUniqueKey("syvario_unlocked"));
        Assert.Equal(1999, player.GetInventory().CountItems("Coins"));
        Assert.Equal(4, player.GetInventory().GetHeight());
    }

    [Fact]
    public void InSpanishTheItemAndTheMessageAreSpanish()
    {
        Play.NewGame();

        Assert.Contains("Segunda barra rápida: 2000 coins", Play.Run("spawn", "language Spanish", "globalkey defeated_gdking", "shop"));
        // The purchase has to use the translated item name, since that is the name the shop lists.
        Assert.Contains("Segunda barra desbloqueada", Play.Run("coins 2000", "buy Segunda barra rápida"));
    }
}
