/*
 * Checks the swap between the two hotbar rows. A swap makes the second row the hotbar and hands
 * over what is held, and it is refused without the bar, in chat, in the console, when dead and
 * through a rebound key. It also checks that hotbar keys act on the active row, that each row
 * remembers its equipped item, and that a swap during an attack leaves the hands alone. The active
 * row is read from the player's "syvario_row" custom data, where "1" means the second row.
 */
using System.Linq;
using Xunit;

public class SwapTests
{
    private static Player BarWithSwordAndAxe()
    {
        Player player = Play.WithBar();
        // The Sword is at column 0 of row 0 and is equipped, and the Axe is at column 0 of row 1.
        Play.Run("item Sword OneHandedWeapon 0 0", "item Axe Tool 0 1", "equip 0 0");
        return player;
    }

    /// <summary>
    /// Lists the names of all equipped items joined by commas, or gives "" when nothing is
    /// equipped.
    /// </summary>
    private static string Held(Player player) => string.Join(",", player.GetInventory().GetAllItems().Where(item => item.m_equipped).Select(item => item.m_shared.m_name));

    [Fact]
    public void ASwapMakesTheSecondRowTheHotbarAndHandsOverItsItem()
    {
        Player player = BarWithSwordAndAxe();

        Play.Run("press Less", "frames 20");

        Assert.Equal("Axe", player.GetInventory().GetHotbar(true)[0].m_shared.m_name);
        Assert.Equal("Axe", Held(player));
    }

    [Fact]
    public void WithoutTheBarTheSwapIsRefused()
    {
        Player player = Play.NewGame();

        string log = Play.Run("spawn", "item Axe Tool 0 1", "press Less");

        Assert.Contains("You don't have the second hotbar yet. Buy it from Haldor.", log);
        // A refused swap never writes the row entry.
        Assert.False(player.m_customData.ContainsKey("syvario_row"));
    }

    [Theory]
    [InlineData("chat")]
    [InlineData("dead")]
    [InlineData("console")]
    public void NoSwapInChatConsoleOrDeath(string state)
    {
        Player player = BarWithSwordAndAxe();
        // Each case turns on exactly one of the three blocking states. Console.m_visible is
        // static, so it is reset in finally to keep it from leaking into other tests.
        Chat.instance.m_focused = state == "chat";
        player.m_dead = state == "dead";
        Console.m_visible = state == "console";
        try
        {
            // Both the key press and a typed "<" are tried, and neither may swap.
            Play.Run("press Less", "type <");
        }
        finally
        {
            Console.m_visible = false;
        }

        Assert.False(player.m_customData.ContainsKey("syvario_row"));
    }

    [Fact]
    public void TheSwapKeyFollowsItsSettingAndTypedLessSwaps()
    {
        Player player = BarWithSwordAndAxe();

        Play.Run("type <");
        Assert.Equal("1", player.m_customData["syvario_row"]);
        try
        {
            // Once the key is rebound to F1, Less no longer swaps, and F1 swaps back to row "0".
            Play.Run("config SwapKey F1", "press Less");
            Assert.Equal("1", player.m_customData["syvario_row"]);
            Play.Run("press F1");
            Assert.Equal("0", player.m_customData["syvario_row"]);
        }
        finally
        {
            // The default Less is restored in finally so that later tests still swap with it.
            Start.Setting("SwapKey").SetSerializedValue("Less");
        }
    }

    [Fact]
    public void HotbarKeysUseTheActiveRow()
    {
        Player player = BarWithSwordAndAxe();
        Play.Run("item Bow Bow 1 0", "press Less", "frames 20");

        // The swap has put the Axe in hand; using slot 1 of the active row toggles it off.
        Play.Run("use 1");
        Assert.Equal("", Held(player));
        // An empty slot on the active row leaves the first row's item alone.
        Play.Run("use 2");
        Assert.Equal("", Held(player));
    }

    [Fact]
    public void AFirstVisitEquipsByColumnLaterVisitsByMemory()
    {
        Player player = Play.WithBar();
        // The Sword is equipped at column 2 of row 0, and row 1 holds the Axe at column 0 and the
        // Torch at column 2.
        Play.Run("item Sword OneHandedWeapon 2 0", "equip 2 0", "item Axe Tool 0 1", "item Torch Torch 2 1");

        Play.Run("press Less", "frames 20");
        // On a first visit to row 1 nothing is remembered yet, so the item in the same column, the
        // Torch, is equipped.
        Assert.Equal("Torch", Held(player));

        Play.Run("equip 0 1", "press Less", "frames 20");
        // Returning to row 0 re-equips the remembered Sword, and going back to row 1 then gives
        // the Axe equipped there, not the Torch from column 2.
        Assert.Equal("Sword", Held(player));
        Play.Run("press Less", "frames 20");
        Assert.Equal("Axe", Held(player));
    }

    [Fact]
    public void MidAttackTheHandsStayAsTheyAre()
    {
        Player player = BarWithSwordAndAxe();
        player.m_inAttack = true;

        Play.Run("press Less", "frames 20");

        // During an attack the row still changes, but the Sword stays equipped.
        Assert.Equal("1", player.m_customData["syvario_row"]);
        Assert.Equal("Sword", Held(player));
    }
}
