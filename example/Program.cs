// The start: does the host's part (loads the plugin as BepInEx does, lets the stand-in game build its
// scene, runs frames) and turns typed commands into what a player does in the game.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using QuickStackStore;
using SyvaRio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Start
{
    /// <summary>
    /// Run ends each handled command, help included, with one frame. Main's loop stops on quit
    /// before Run is called. Blank lines and unknown commands run no frame.
    /// </summary>
    private const string Help = @"Commands, one a line; a frame runs after each:
  item NAME TYPE X Y     an item (ItemDrop.ItemData.ItemType) at cell X,Y
  coins N                N coins
  globalkey KEY          the world reaches KEY
  language NAME          the game's language (English, Spanish)
  config KEY VALUE       a plugin setting (SwapKey takes e.g. 'F1 + LeftControl')
  shop                   what Haldor offers
  buy NAME               buy it from Haldor
  press KEY [MOD...]     keys held for one frame (KeyCode names)
  type TEXT              text typed in one frame
  use N                  hotbar key N
  equip X Y              use the item at X,Y from the inventory
  frames N               N frames
  spawn                  the player spawns
  chest NAME TYPE        an item into the chest
  quickstack | restock | storeall | sort | trash [NAME...]   Quick Stack Store (trash flags NAME first)
  show                   the state of the game
  help | quit";

    /// <summary>
    /// Only LoadGame sets it, and Run, QuickStack and Show read it, so LoadGame must run before the
    /// first command. A new LoadGame replaces it with a fresh character that has not spawned.
    /// </summary>
    public static Player Character { get; private set; }

    public static int Main(string[] args)
    {
        // Each mod is added only when its flag appears among the arguments, in any position. The
        // plugins exist before GameScene.Load builds the scene and the character.
        LoadPlugin(args.Contains("--extraslots"), args.Contains("--quickstack"));
        LoadGame();
        System.Console.WriteLine("Type help for the commands.");
        string line;
        // The loop ends at end of input, when ReadLine gives null, or on a line that is quit apart
        // from surrounding spaces, such as '  quit '. In both cases Main returns 0.
        while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // Only these three kinds of error are caught, so a bad line prints its message and the
            // loop goes on. A missing word gives IndexOutOfRangeException ('item Sword
            // OneHandedWeapon' fails at words[3]). A bad number gives FormatException. An unknown
            // enum or key name gives ArgumentException from Enum.Parse.
            try
            {
                Run(line);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                System.Console.WriteLine("Cannot read that: " + e.Message);
            }
        }
        return 0;
    }

    // BepInEx puts every plugin on one object; the mods come before the plugin that depends on them.
    public static void LoadPlugin(bool extraSlots, bool quickStack)
    {
        // Adding each component constructs the plugin, and the BaseUnityPlugin constructor puts
        // its GUID into Chainloader.PluginInfos. QuickStack and Setting find the plugins through
        // that registry.
        GameObject manager = new GameObject("BepInEx_Manager");
        if (extraSlots)
        {
            manager.AddComponent<ExtraSlots.ExtraSlots>();
        }
        if (quickStack)
        {
            manager.AddComponent<QuickStackStorePlugin>();
        }
        // This plugin is added whatever the flags.
        manager.AddComponent<DualHotbarPlugin>();
    }

    public static void LoadGame()
    {
        Character = GameScene.Load();
    }

    public static void Run(string line)
    {
        // The line is split on spaces only, and empty parts are dropped, so runs of spaces make no
        // empty words. A tab stays inside a word.
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }
        // Everything after the command, rejoined with single spaces: 'type  hello   world' gives
        // 'hello world'. The buy and type commands use it.
        string rest = string.Join(" ", words.Skip(1));
        Inventory inventory = Character.GetInventory();
        // GameScene.Load adds one Container, the chest. It is looked up anew for every command,
        // help included.
        Inventory chest = UnityEngine.Object.FindObjectsOfType<Container>()[0].GetInventory();
        switch (words[0])
        {
            case "help":
                System.Console.WriteLine(Help);
                break;
            case "item":
                // The item goes straight into the item list at the given cell, skipping AddItem's
                // stacking and free-cell search. It may therefore sit on an occupied cell or
                // outside the grid. 'item Sword OneHandedWeapon 2 0' puts a sword in hotbar column
                // 2.
                ItemDrop.ItemData item = Item(words[1], words[2]);
                item.m_gridPos = new Vector2i(int.Parse(words[3]), int.Parse(words[4]));
                inventory.GetAllItems().Add(item);
                break;
            case "coins":
                ItemDrop.ItemData coins = Item(StoreGui.Coins, "Material");
                coins.m_stack = int.Parse(words[1]);
                // The raised limit lets later coin commands merge, because AddItem stacks onto an
                // existing item up to that item's own limit. 'coins 300' then 'coins 200' leaves
                // one stack of 500 in the first free cell.
                coins.m_shared.m_maxStackSize = int.MaxValue;
                inventory.AddItem(coins);
                break;
            case "globalkey":
                ZoneSystem.instance.SetGlobalKey(words[1]);
                break;
            case "language":
                Localization.instance.SetLanguage(words[1]);
                break;
            case "config":
                // The value is every word after the key. 'config SwapKey F1 + LeftControl' gives
                // 'F1 + LeftControl', a shortcut with main key F1 and modifier LeftControl. The
                // entry raises SettingChanged only when the new value differs from the old one.
                Setting(words[1]).SetSerializedValue(string.Join(" ", words.Skip(2)));
                break;
            case "shop":
                foreach (Trader.TradeItem offer in StoreGui.instance.m_trader.GetAvailableItems())
                {
                    System.Console.WriteLine($"  {offer.m_name}: {offer.m_price} coins");
                }
                break;
            case "buy":
                // The name is matched exactly, and case-sensitively, against the offer names. When
                // none matches, the message is printed and the break still lets a frame run.
                StoreGui.instance.m_selectedItem = StoreGui.instance.m_trader.GetAvailableItems().FirstOrDefault(offer => offer.m_name == rest);
                if (StoreGui.instance.m_selectedItem == null)
                {
                    System.Console.WriteLine("Haldor does not offer " + rest);
                    break;
                }
                StoreGui.instance.BuySelectedItem();
                break;
            case "press":
                // Each word after press is a KeyCode name, parsed ignoring case: 'press f1
                // leftcontrol' gives F1 and LeftControl. An unknown name throws ArgumentException.
                UnityEngine.Input.Press(words.Skip(1).Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key, true)).ToArray());
                break;
            case "type":
                UnityEngine.Input.Type(rest);
                break;
            case "use":
                Character.UseHotbarItem(int.Parse(words[1]));
                break;
            case "equip":
                // An empty cell gives null and nothing is used, though the frame still runs.
                ItemDrop.ItemData target = inventory.GetItemAt(int.Parse(words[1]), int.Parse(words[2]));
                if (target != null)
                {
                    Character.UseItem(inventory, target, true);
                }
                break;
            case "frames":
                // The count starts at 1 because Run's closing frame makes the last one. 'frames 3'
                // runs two frames here plus one after the switch. Any N of 1 or less still gives
                // one frame.
                for (int i = 1; i < int.Parse(words[1]); i++)
                {
                    Engine.Frame();
                }
                break;
            case "spawn":
                Character.OnSpawned();
                break;
            case "chest":
                // Unlike the item command, this goes through AddItem. It stacks onto same-name
                // items in the chest and otherwise takes the first free cell.
                chest.AddItem(Item(words[1], words[2]));
                break;
            case "quickstack":
            case "restock":
            case "storeall":
            case "sort":
            case "trash":
                QuickStack(words[0], words.Skip(1), inventory, chest);
                break;
            case "show":
                Show(inventory, chest);
                break;
            default:
                System.Console.WriteLine("Unknown command; type help");
                // This returns instead of breaking, so an unknown command runs no frame.
                return;
        }
        Engine.Frame();
    }

    // A setting of the plugin, as the loader keeps it.
    public static ConfigEntryBase Setting(string key)
    {
        // The plugin is looked up by its GUID in the registry that BaseUnityPlugin's constructor
        // fills. The first entry with that key in any section is taken, and First throws when no
        // entry has it.
        return Chainloader.PluginInfos["mivorio.dualhotbar"].Instance.Config.Entries.First(entry => entry.Definition.Key == key);
    }

    /// <summary>
    /// The type name is parsed ignoring case. The stack starts at 1, and the stack limit keeps
    /// SharedData's default of 1 unless the type stacks.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, string type)
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData();
        item.m_shared.m_name = name;
        item.m_shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), type, true);
        // What is not worn or held comes in stacks.
        if (new[] { "Material", "Consumable", "Ammo", "Misc" }.Contains(item.m_shared.m_itemType.ToString()))
        {
            item.m_shared.m_maxStackSize = 50;
        }
        return item;
    }

    private static void QuickStack(string action, IEnumerable<string> trash, Inventory inventory, Inventory chest)
    {
        // This passes only when a plugin has registered this GUID while being added in LoadPlugin.
        // Otherwise no module is called.
        if (!Chainloader.PluginInfos.ContainsKey("sample_dev.quick_stack_store"))
        {
            System.Console.WriteLine("Quick Stack Store is not installed (start with --quickstack)");
            return;
        }
        switch (action)
        {
            case "quickstack":
                QuickStackModule.DoQuickStack(Character);
                break;
            case "restock":
                RestockModule.DoRestock(Character);
                break;
            case "storeall":
                StoreTakeAllModule.MoveAllItemsInOrder(Character, inventory, chest, false);
                break;
            case "sort":
                SortModule.SortInternal(inventory);
                break;
            default:
                // Only trash reaches this branch, since Run sends just five actions here. The
                // names join a set, so repeats add nothing, and flags from earlier trash commands
                // stay. Trash with no names calls QuickTrash with the flags already set.
                UserConfig.TrashFlagged.UnionWith(trash);
                TrashModule.QuickTrash(Character);
                break;
        }
    }

    private static void Show(Inventory inventory, Inventory chest)
    {
        // Prints one line per grid row, each cell through Cell. Items that the item command placed
        // outside the grid do not appear here.
        System.Console.WriteLine($"Inventory {inventory.GetWidth()}x{inventory.GetHeight()}:");
        for (int y = 0; y < inventory.GetHeight(); y++)
        {
            System.Console.WriteLine($"  row {y}: " + string.Join(" ", Enumerable.Range(0, inventory.GetWidth()).Select(x => Cell(inventory.GetItemAt(x, y)))));
        }
        System.Console.WriteLine("Character: " + string.Join(", ", Character.m_customData.Select(pair => $"{pair.Key}={pair.Value}"))
            + (Character.HaveUniqueKey("syvario_unlocked") ? " (syvario_unlocked)" : "")
            + (Character.TryGetUniqueKeyValue("invrows", out string rows) ? " invrows=" + rows : ""));
        // GetHotbar(true) gives one entry per column of row 0, with null for an empty cell, which
        // Cell shows as '.'. GetBoundItems lists only the row-0 items present, in list order.
        System.Console.WriteLine("Hotbar: " + string.Join(" ", inventory.GetHotbar(true).Select(Cell)));
        List<ItemDrop.ItemData> bound = new List<ItemDrop.ItemData>();
        inventory.GetBoundItems(bound);
        System.Console.WriteLine("Bound: " + string.Join(" ", bound.Select(Cell)));

        Transform bar = Hud.instance.m_rootObject.transform.Find("HotKeyBar");
        // HotkeyBar keeps its elements in a private list of a private type, so Harmony's Traverse
        // reads them by field name as plain objects. Each prints as item@x,y/alpha, with alpha 1
        // when the button has no CanvasGroup. For example, 'Sword@70,0/a1' is the second button.
        System.Console.WriteLine("HUD bar: " + string.Join(" ", Traverse.Create(bar.GetComponent<HotkeyBar>()).Field("m_elements").GetValue<System.Collections.IList>().Cast<object>().Select(element =>
        {
            Traverse data = Traverse.Create(element);
            Transform button = data.Field("m_go").GetValue<GameObject>().transform;
            CanvasGroup group = button.GetComponent<CanvasGroup>();
            return $"{Cell(data.Field("m_item").GetValue<ItemDrop.ItemData>())}@{button.localPosition.x:0.#},{button.localPosition.y:0.#}/a{(group != null ? group.alpha : 1f):0.##}";
        })));
        Transform indicator = bar.Find("MivorioDualBarIndicator");
        if (indicator == null || !indicator.gameObject.activeSelf)
        {
            System.Console.WriteLine("Indicator: none");
        }
        else
        {
            // Shows hidden when the square is inactive, marked when its ActiveSquare image is
            // enabled, and empty otherwise.
            string Square(string name)
            {
                Transform square = indicator.Find(name);
                return !square.gameObject.activeSelf ? "hidden" : square.Find("ActiveSquare").GetComponent<Image>().enabled ? "marked" : "empty";
            }
            Transform keys = indicator.Find("Keys");
            // Covers Key0 to Key7, keeping only the caps that exist and are active, each shown by
            // its KeyText text.
            IEnumerable<string> caps = Enumerable.Range(0, 8).Select(i => keys.Find("Key" + i))
                .Where(cap => cap != null && cap.gameObject.activeSelf).Select(cap => cap.Find("KeyText").GetComponent<TMP_Text>().text);
            System.Console.WriteLine($"Indicator at {indicator.localPosition}: BarSquare1 {Square("BarSquare1")}, BarSquare2 {Square("BarSquare2")}, keys "
                + (keys.gameObject.activeSelf ? string.Join(" ", caps.Select(cap => $"[{cap}]")) : "hidden"));
        }

        InventoryGui gui = InventoryGui.instance;
        // InventoryGrid's element list is private, so Traverse reads it. Its elements are laid out
        // row by row, with cell i at column i % width and row i / width.
        List<InventoryElement> elements = Traverse.Create(gui.m_playerGrid).Field("m_elements").GetValue<List<InventoryElement>>();
        // Stepping by the width takes one grid row per line: with width 8, elements 0 to 7 are row
        // 0 and 8 to 15 are row 1. Each line gives the row's y, its labels with '-' for a disabled
        // one, and the first label's color.
        for (int i = 0; i < elements.Count; i += inventory.GetWidth())
        {
            IEnumerable<TMP_Text> labels = elements.Skip(i).Take(inventory.GetWidth()).Select(element => element.transform.Find("binding").GetComponent<TMP_Text>());
            System.Console.WriteLine($"Grid row {i / inventory.GetWidth()}: y {((RectTransform)elements[i].transform).anchoredPosition.y:0.#}, labels "
                + string.Join(" ", labels.Select(label => label.enabled ? label.text : "-")) + " in " + labels.First().color);
        }
        // The container's top edge is its y plus the part of its height above the pivot. With the
        // scene's y of -360, height 300 and pivot y 1, it is -360. A pivot y of 0.5 would give
        // -210.
        System.Console.WriteLine($"Grid root height {gui.m_playerGrid.m_gridRoot.sizeDelta.y:0.#}, player panel height {gui.m_player.sizeDelta.y:0.#}, "
            + $"container top {gui.m_container.anchoredPosition.y + (1f - gui.m_container.pivot.y) * gui.m_container.sizeDelta.y:0.#}");
        foreach (string path in new[] { "Armor", "Weight", "selected_frame/selected (2)", "selected_frame/selected (3)" })
        {
            System.Console.WriteLine($"Side panel {path}: y {((RectTransform)gui.m_player.Find(path)).anchoredPosition.y:0.#}");
        }
        foreach (string panel in new[] { "inventoryBackground", "inventoryDarken", "inventorySelectedFrame" })
        {
            // These panels are found by name and printed only when present. The bottom is the
            // anchor's fraction of the player panel height, so anchorMin.y 0.25 with height 330
            // gives 82.5 px.
            RectTransform rect = gui.m_player.Find(panel) as RectTransform;
            if (rect != null)
            {
                System.Console.WriteLine($"Extra Slots {panel}: bottom {rect.anchorMin.y * gui.m_player.sizeDelta.y:0.#} px");
            }
        }
        System.Console.WriteLine("Chest: " + string.Join(" ", chest.GetAllItems().Select(Cell)));
    }

    private static string Cell(ItemDrop.ItemData item)
    {
        // Gives '.' for an empty cell. Otherwise it gives the name, then 'x' and the count when
        // the stack is more than one, then '*' when equipped: 'Woodx20', 'Sword*'.
        return item == null ? "." : item.m_shared.m_name + (item.m_stack > 1 ? "x" + item.m_stack : "") + (item.m_equipped ? "*" : "");
    }
}
