// Stand-in for the rest of the game that the plugin reads: the trader and the store, world keys,
// language, the text and menu screens, messages, audio, gamepad and chests.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class EffectList
{
}

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public string m_name;
        public string m_tooltip;
        public Sprite m_icon;
        public int m_stack = 1;
        public int m_price;
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
        public EffectList m_buyPlayerEffects = new EffectList();
        public EffectList m_levelUpEffect = new EffectList();
    }

    public string m_name;
    public List<TradeItem> m_items = new List<TradeItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        return m_items.Where(item => string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)).ToList();
    }
}

public class StoreGui : MonoBehaviour
{
    public const string Coins = "Coins";

    public static StoreGui instance;
    public Trader m_trader;
    public Trader.TradeItem m_selectedItem;

    // The price is paid in coins; the purchase marks the character with its key and raises its counter.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        Trader.TradeItem item = m_selectedItem;
        if (player == null || item == null)
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        if (inventory.CountItems(Coins) < item.m_price)
        {
            player.Message(MessageHud.MessageType.Center, "Not enough coins");
            return;
        }
        // Coins are taken and keys set, but no bought item is put into the inventory, unlike the
        // game's store, which also adds the bought item to the inventory.
        inventory.RemoveItem(Coins, item.m_price);
        if (!string.IsNullOrEmpty(item.m_buyKey))
        {
            player.AddUniqueKey(item.m_buyKey);
        }
        if (!string.IsNullOrEmpty(item.m_incrementKey))
        {
            player.TryGetUniqueKeyValue(item.m_incrementKey, out string text);
            int.TryParse(text, out int value);
            player.AddUniqueKeyValue(item.m_incrementKey, (value + item.m_incrementAmount).ToString());
        }
        System.Console.WriteLine($"[Store] Bought {item.m_name} for {item.m_price} coins");
    }
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory(8, 2);

    public Inventory GetInventory() => m_inventory;
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name);
    }
}

public class Localization
{
    public static Localization instance;
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class AudioMan
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
}

public class Chat
{
    public static Chat instance;
    public bool m_focused;

    public bool HasFocus() => m_focused;
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class ZInput
{
    public static bool m_gamepadActive;

    public static bool IsGamepadActive() => m_gamepadActive;
}
