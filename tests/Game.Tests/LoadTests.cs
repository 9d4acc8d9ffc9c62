/*
 * Checks that loading the plugin registers its config entries with their defaults and applies its
 * Harmony patches. The settings are read by key from the plugin instance that the BepInEx
 * chainloader lists under its GUID. Each game method that the plugin hooks must name that GUID
 * among its Harmony patch owners.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingBindsTheSettingsAndPatchesTheGame()
    {
        Play.NewGame();
        // Entries are keyed by setting name and hold their boxed values, so the defaults can be
        // compared directly, for example a price of 2000 and the required world key.
        Dictionary<string, object> settings = Chainloader.PluginInfos["mivorio.dualhotbar"].Instance.Config.Entries
            .ToDictionary(entry => entry.Definition.Key, entry => entry.BoxedValue);

        Assert.Equal(true, settings["Enabled"]);
        Assert.Equal(new KeyboardShortcut(KeyCode.Less), settings["SwapKey"]);
        Assert.Equal(2000, settings["PurchasePrice"]);
        Assert.Equal("defeated_gdking", settings["RequiredGlobalKey"]);
        Assert.Equal(true, settings["ShowSquares"]);
        Assert.Equal(true, settings["ShowKeyButton"]);
        // These are the player, inventory, HUD, trader and store methods that the plugin is
        // expected to patch; adding or dropping a patch means editing this list.
        MethodBase[] patched =
        {
            AccessTools.Method(typeof(Player), "SetInventorySize"),
            AccessTools.Method(typeof(Player), "OnSpawned"),
            AccessTools.Method(typeof(Player), "UseHotbarItem"),
            AccessTools.Method(typeof(Inventory), "GetBoundItems"),
            AccessTools.Method(typeof(Inventory), "GetHotbar"),
            AccessTools.Method(typeof(InventoryGrid), "UpdateGui"),
            AccessTools.Method(typeof(HotkeyBar), "UpdateIcons"),
            AccessTools.Method(typeof(Trader), "GetAvailableItems"),
            AccessTools.Method(typeof(StoreGui), "BuySelectedItem"),
        };
        Assert.All(patched, method => Assert.Contains("mivorio.dualhotbar", Harmony.GetPatchInfo(method).Owners));
    }
}
