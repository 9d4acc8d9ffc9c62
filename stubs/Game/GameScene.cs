// Stand-in for the game's own start: the scene the plugin finds (HUD, inventory screen, Haldor and
// the store, the chest, the mixer's SFX group) and the local character as loaded from its save.
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public static class GameScene
{
    private static GameObject s_scene;

    // Builds a new scene in place of the last one; the character is not spawned yet.
    public static Player Load()
    {
        Object.Destroy(s_scene);
        s_scene = new GameObject("scene", typeof(RectTransform));
        Player.m_localPlayer = null;
        ZoneSystem.instance = new ZoneSystem();
        Localization.instance = new Localization();
        Chat.instance = new Chat();
        AudioMan.instance = new AudioMan { m_masterMixer = new AudioMixer("Master", "SFX", "Music") };

        GameObject hudRoot = Child(s_scene, "hudroot");
        hudRoot.AddComponent<Canvas>();
        Hud.instance = hudRoot.AddComponent<Hud>();
        Hud.instance.m_rootObject = hudRoot;
        Hud.instance.m_hoverName = Child(hudRoot, "HoverName").AddComponent<TextMeshProUGUI>();
        Child(hudRoot, "HotKeyBar").AddComponent<HotkeyBar>();

        InventoryGui gui = InventoryGui.instance = Child(hudRoot, "Inventory_screen").AddComponent<InventoryGui>();
        gui.m_player = Rect(Child(gui.gameObject, "Player"), 0f, 600f, 330f);
        gui.m_container = Rect(Child(gui.gameObject, "Container"), -360f, 600f, 300f);
        gui.m_container.pivot = new Vector2(0.5f, 1f);
        GameObject grid = Child(gui.m_player.gameObject, "PlayerGrid");
        gui.m_playerGrid = grid.AddComponent<InventoryGrid>();
        gui.m_playerGrid.m_gridRoot = Rect(Child(grid, "Root"), 0f, 560f, 280f);
        Rect(Child(gui.m_player.gameObject, "Armor"), -40f, 100f, 30f);
        Rect(Child(gui.m_player.gameObject, "Weight"), -80f, 100f, 30f);
        GameObject frame = Child(gui.m_player.gameObject, "selected_frame");
        Rect(Child(frame, "selected (2)"), -120f, 100f, 30f);
        Rect(Child(frame, "selected (3)"), -160f, 100f, 30f);
        gui.SetInventorySize(4);

        Trader haldor = Child(s_scene, "Haldor").AddComponent<Trader>();
        haldor.m_name = "$npc_haldor";
        haldor.m_items.Add(new Trader.TradeItem { m_name = "Sack", m_price = 1000, m_incrementKey = "invrows", m_incrementAmount = 1 });
        StoreGui.instance = Child(s_scene, "Store").AddComponent<StoreGui>();
        StoreGui.instance.m_trader = haldor;
        Child(s_scene, "Chest").AddComponent<Container>();

        Player player = Child(s_scene, "Player").AddComponent<Player>();
        player.AddUniqueKeyValue("invrows", "4");
        return player;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static RectTransform Rect(GameObject go, float y, float width, float height)
    {
        RectTransform rect = (RectTransform)go.transform;
        rect.anchoredPosition = new Vector2(0f, y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }
}
