/*
 * Checks the indicator that the plugin places inside the HUD hotkey bar: the squares that mark
 * which row is active, the key label, the fade and offset of the bar buttons during a swap, hiding
 * by settings and gamepad, and the removal of a leftover indicator from a bar with another name.
 * Each test sets up a character with the bar through Play, drives frames, keys and config changes
 * as text commands, and then reads the scene hierarchy. Private fields of the game's HotkeyBar are
 * read through Harmony's Traverse.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class IndicatorTests
{
    /// <summary>
    /// The bar is looked up by name under the HUD root on every access, so each read reflects the
    /// hierarchy as it is at that moment.
    /// </summary>
    private static Transform Bar => Hud.instance.m_rootObject.transform.Find("HotKeyBar");

    private static Transform Indicator => Bar.Find("MivorioDualBarIndicator");

    /// <summary>
    /// A square counts as marked when the Image on its ActiveSquare child is enabled; square 1 is
    /// marked before any swap and square 2 after one.
    /// </summary>
    private static bool Marked(int square) => Indicator.Find($"BarSquare{square}/ActiveSquare").GetComponent<Image>().enabled;

    // The HUD bar's buttons, in their order.
    private static List<RectTransform> Buttons() =>
        Traverse.Create(Bar.GetComponent<HotkeyBar>()).Field("m_elements").GetValue<IList>().Cast<object>()
            .Select(element => (RectTransform)Traverse.Create(element).Field("m_go").GetValue<GameObject>().transform).ToList();

    [Fact]
    public void AfterASwapTheMarkerIsOnTheSecondSquare()
    {
        // Two frames let the indicator be built before it is read. The key label shows "<" because
        // the default swap key is Less.
        Play.WithBar();
        Play.Run("frames 2");
        Assert.True(Marked(1));
        Assert.Equal("<", Indicator.Find("Keys/Key0/KeyText").GetComponent<TMP_Text>().text);

        // Twenty frames are enough for the swap transition to end, so the marker has fully moved
        // by the time it is checked.
        Play.Run("press Less", "frames 20");

        Assert.False(Marked(1));
        Assert.True(Marked(2));
    }

    [Fact]
    public void TheTransitionKeepsTheLeavingRowBoundUntilItHasFadedOut()
    {
        Player player = Play.WithBar();
        Play.Run("item Sword OneHandedWeapon 0 0", "item Axe Tool 0 1", "press Less", "frames 3");
        List<ItemDrop.ItemData> bound = new List<ItemDrop.ItemData>();
        List<RectTransform> buttons = Buttons();

        // Three frames into the swap the transition is still running: the bound item is still the
        // Sword from row 0, and the first button is partly faded and shifted vertically.
        player.GetInventory().GetBoundItems(bound);
        Assert.Equal("Sword", bound.Single().m_shared.m_name);
        Assert.True(buttons[0].GetComponent<CanvasGroup>().alpha < 1f);
        Assert.NotEqual(0f, buttons[0].localPosition.y);

        // After 15 more frames (18 in all), the Axe from row 1 is bound and every button is back
        // at full alpha with no vertical offset.
        Play.Run("frames 15");
        player.GetInventory().GetBoundItems(bound);
        Assert.Equal("Axe", bound.Single().m_shared.m_name);
        Assert.All(buttons, button => Assert.Equal(1f, button.GetComponent<CanvasGroup>().alpha));
        Assert.All(buttons, button => Assert.Equal(0f, button.localPosition.y));
    }

    [Fact]
    public void TheSettingsAndAGamepadHideTheirParts()
    {
        Play.WithBar();
        try
        {
            // Each setting hides only its own part: with squares off the keys still show, with
            // both off the whole indicator is inactive, and with squares alone back on the keys
            // stay hidden.
            Play.Run("config ShowSquares false");
            Assert.False(Indicator.Find("BarSquare1").gameObject.activeSelf);
            Assert.True(Indicator.Find("Keys").gameObject.activeSelf);

            Play.Run("config ShowKeyButton false");
            Assert.False(Indicator.gameObject.activeSelf);

            Play.Run("config ShowSquares true");
            Assert.True(Indicator.Find("BarSquare1").gameObject.activeSelf);
            Assert.False(Indicator.Find("Keys").gameObject.activeSelf);

            Play.Run("config ShowKeyButton true");
            // An active gamepad hides the key label even while ShowKeyButton is true; one frame
            // has to pass before the change shows.
            ZInput.m_gamepadActive = true;
            Play.Run("frames 1");
            Assert.False(Indicator.Find("Keys").gameObject.activeSelf);
        }
        finally
        {
            ZInput.m_gamepadActive = false;
            // The finally block sets the settings directly and clears the static gamepad flag, so
            // that a failed assertion cannot leave them changed for later tests.
            Start.Setting("ShowSquares").BoxedValue = true;
            Start.Setting("ShowKeyButton").BoxedValue = true;
        }
    }

    [Fact]
    public void ABarWithAnotherNameLosesAStaleIndicator()
    {
        Play.WithBar();
        // A second bar named differently is built under the HUD root, with a stale indicator
        // object already inside it; the HotkeyBar component is added only after that child exists.
        GameObject copy = new GameObject("QuickSlotsBar", typeof(RectTransform));
        copy.transform.SetParent(Hud.instance.m_rootObject.transform, false);
        new GameObject("MivorioDualBarIndicator", typeof(RectTransform)).transform.SetParent(copy.transform, false);
        copy.AddComponent<HotkeyBar>();

        // After one frame the copy has lost its stale indicator, while the real HotKeyBar still
        // has its own.
        Play.Run("frames 1");

        Assert.Null(copy.transform.Find("MivorioDualBarIndicator"));
        Assert.NotNull(Indicator);
    }
}
