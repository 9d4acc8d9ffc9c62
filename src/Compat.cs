using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SyvaRio
{
    /// <summary>
    /// Integrations with other mods.
    ///
    /// When Extra Slots is installed, the second hotbar row is added through its
    /// extra rows: its row count is raised by one while the second bar is active,
    /// and its panel background is extended by the gap between the bars and the
    /// inventory. Without Extra Slots, or when its methods are not found, the
    /// second hotbar uses row 2 of the inventory without adding a row.
    /// </summary>
    internal static class Compat
    {
        /// <summary>
        /// Plugin GUIDs looked up in BepInEx's Chainloader; they must match the other mods'
        /// registered GUIDs exactly or detection silently reports them absent.
        /// </summary>
        internal const string ExtraSlotsGuid = "example_author.ExtraSlots";
        internal const string QuickStackGuid = "sample_dev.quick_stack_store";

        /// <summary>Set by PatchExtraSlots once Extra Slots' GetExtraRows is patched.</summary>
        internal static bool ExtraSlotsOwnsRows;

        /// <summary>Extra Slots is installed.</summary>
        internal static bool ExtraSlotsPresent;
        internal static bool QuickStackPresent;

        static Func<Player> s_currentPlayer;
        static Func<int> s_playerRows;

        /// <summary>
        /// Extra Slots' background panels, by their private field names
        /// (inventoryBackground, inventoryDarken, inventorySelectedFrame).
        /// </summary>
        static FieldInfo[] s_backgroundFields;

        /// <summary>Extra Slots' fixContainerPosition setting.</summary>
        static FieldInfo s_fixContainer;

        /// <summary>
        /// Resolved lazily on the first refresh request and cached; s_bumpResolved makes a failed
        /// lookup happen only once, so later calls cost nothing and log no repeat warnings.
        /// </summary>
        static Action<Humanoid> s_bumpHotbarRevision;
        static bool s_bumpResolved;

        /// <summary>
        /// Only records presence and logs it; the actual hooks are installed by PatchExtraSlots and
        /// PatchQuickStack.
        /// </summary>
        internal static void Detect()
        {
            ExtraSlotsPresent = Chainloader.PluginInfos.ContainsKey(ExtraSlotsGuid);
            QuickStackPresent = Chainloader.PluginInfos.ContainsKey(QuickStackGuid);

            DualHotbarPlugin.LogInfo(ExtraSlotsPresent
                ? "Extra Slots detected: the second hotbar row is added through its extra rows"
                : "Extra Slots not installed");
            if (QuickStackPresent)
            {
                DualHotbarPlugin.LogInfo(
                    "Quick Stack Store detected: the second bar is shielded from its actions");
            }
        }

        /// <summary>
        /// Every lookup is by name, so any missing piece degrades to the row-2 fallback instead of
        /// throwing; ExtraSlotsOwnsRows stays false on every early return.
        /// </summary>
        internal static void PatchExtraSlots(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(ExtraSlotsGuid))
            {
                return;
            }

            try
            {
                Type tSlots = AccessTools.TypeByName("ExtraSlots.Slots");
                MethodInfo target = tSlots != null ? AccessTools.Method(tSlots, "GetExtraRows") : null;
                MethodInfo propCurrentPlayer = tSlots != null
                    ? AccessTools.PropertyGetter(tSlots, "CurrentPlayer")
                    : null;

                if (target == null)
                {
                    DualHotbarPlugin.LogWarning(
                        "Extra Slots is installed but its row count method was not found; " +
                        "the second hotbar will use row 2 of the inventory without adding a row");
                    return;
                }

                // Without CurrentPlayer the row postfix falls back to Player.m_localPlayer, which
                // can differ from the player Extra Slots is sizing.
                if (propCurrentPlayer != null)
                {
                    s_currentPlayer = (Func<Player>)Delegate.CreateDelegate(
                        typeof(Func<Player>), propCurrentPlayer);
                }

                harmony.Patch(target, postfix: new HarmonyMethod(
                    typeof(Compat), nameof(ExtraRowsPostfix)));
                // Set only after the patch call returns, so a throw inside Patch leaves the
                // fallback in place.
                ExtraSlotsOwnsRows = true;
                DualHotbarPlugin.LogInfo("Extra Slots: second hotbar row patched into its extra rows");

                // Optional: when absent, PlayerRows returns the caller's fallback count.
                MethodInfo propPlayerRows = AccessTools.PropertyGetter(tSlots, "InventoryHeightPlayer");
                if (propPlayerRows != null)
                {
                    s_playerRows = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), propPlayerRows);
                }

                Type tPanel = AccessTools.TypeByName("ExtraSlots.EquipmentPanel");
                MethodInfo mBackground = tPanel != null
                    ? AccessTools.Method(tPanel, "UpdateEquipmentBackground")
                    : null;
                if (mBackground != null)
                {
                    // Any of these fields may be null; BackgroundPostfix skips null entries one by
                    // one.
                    s_backgroundFields = new[]
                    {
                        AccessTools.Field(tPanel, "inventoryBackground"),
                        AccessTools.Field(tPanel, "inventoryDarken"),
                        AccessTools.Field(tPanel, "inventorySelectedFrame"),
                    };
                    Type tMain = AccessTools.TypeByName("ExtraSlots.ExtraSlots");
                    // Null when the setting is not found; BackgroundPostfix then treats the
                    // container as fixed.
                    s_fixContainer = tMain != null ? AccessTools.Field(tMain, "fixContainerPosition") : null;

                    harmony.Patch(mBackground, postfix: new HarmonyMethod(
                        typeof(Compat), nameof(BackgroundPostfix)));
                }
                else
                {
                    DualHotbarPlugin.LogWarning(
                        "Extra Slots panel background method not found; the gap between the bars and the " +
                        "inventory will not extend its panel");
                }
            }
            catch (Exception e)
            {
                DualHotbarPlugin.LogWarning(
                    "Could not integrate with Extra Slots (" + e.Message +
                    "); the second hotbar will use row 2 of the inventory without adding a row");
            }
        }

        /// <summary>
        /// Ask Extra Slots to rebuild its hotbar so the bar change shows at once.
        /// Does nothing when Extra Slots or its refresh method is missing.
        /// </summary>
        internal static void RequestHotbarRefresh(Player player)
        {
            // The delegate is only resolved once Extra Slots is present, so a run without it never
            // searches for the type.
            if (!ExtraSlotsPresent || player == null)
            {
                return;
            }

            if (!s_bumpResolved)
            {
                s_bumpResolved = true;
                try
                {
                    Type tQuickBars = AccessTools.TypeByName("ExtraSlots.HotBars.QuickBars");
                    Type tGate = tQuickBars != null
                        ? AccessTools.Inner(tQuickBars, "HotkeyBarRefreshGate")
                        : null;
                    MethodInfo mBump = tGate != null ? AccessTools.Method(tGate, "BumpRevision") : null;
                    if (mBump != null)
                    {
                        s_bumpHotbarRevision = (Action<Humanoid>)Delegate.CreateDelegate(
                            typeof(Action<Humanoid>), mBump);
                    }
                    else
                    {
                        DualHotbarPlugin.LogWarning(
                            "Extra Slots hotbar refresh method not found; the bar change may show up to a " +
                            "second late");
                    }
                }
                catch (Exception e)
                {
                    DualHotbarPlugin.LogWarning("Could not hook the Extra Slots hotbar refresh (" + e.Message + ")");
                }
            }

            if (s_bumpHotbarRevision != null)
            {
                s_bumpHotbarRevision(player);
            }
        }

        /// <summary>
        /// The player's current inventory height: vanilla rows plus Extra Slots'
        /// rows when it is installed, the vanilla rows otherwise (and when the
        /// accessor could not be wired up).
        /// </summary>
        internal static int PlayerRows(int fallback)
        {
            // With Extra Slots' accessor the count already includes the extra row added by
            // ExtraRowsPostfix while the bar is active.
            return s_playerRows != null ? s_playerRows() : fallback;
        }

        /// <summary>
        /// After Extra Slots has laid out its panel background, extend the panels
        /// by the gap between the bars and the inventory, and move the inventory
        /// container along when Extra Slots fixes its position.
        /// </summary>
        static void BackgroundPostfix()
        {
            // A zero or negative gap leaves Extra Slots' layout untouched.
            float gap = DualHotbarPlugin.CurrentGap();
            if (gap <= 0f || s_backgroundFields == null)
            {
                return;
            }

            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null)
            {
                return;
            }

            float height = gui.m_player.rect.height;
            // Guards the division below; a panel not yet laid out reports a near-zero height.
            if (height < 1f)
            {
                return;
            }

            // The gap moves the panels' bottom edge, not the top.
            float share = gap / height;
            foreach (FieldInfo field in s_backgroundFields)
            {
                RectTransform rect = field != null ? field.GetValue(null) as RectTransform : null;
                if (rect != null)
                {
                    rect.anchorMin = new Vector2(rect.anchorMin.x, rect.anchorMin.y - share);
                }
            }

            // Move the inventory container down with the panel when Extra Slots'
            // fixContainerPosition setting is on (or cannot be read).
            bool fixContainer = true;
            if (s_fixContainer != null && s_fixContainer.GetValue(null) is BepInEx.Configuration.ConfigEntryBase e
                && e.BoxedValue is bool b)
            {
                fixContainer = b;
            }

            RectTransform container = gui.m_container;
            if (fixContainer && container != null && container.rect.height > 1f)
            {
                // Raising the pivot by gap/height moves the container down by exactly gap pixels
                // without changing its size, e.g. 40px on 400px adds 0.1.
                container.pivot = new Vector2(container.pivot.x, container.pivot.y + gap / container.rect.height);
            }
        }

        /// <summary>
        /// Adds the second bar's row to Extra Slots' extra rows while the bar is
        /// active for its current player.
        /// </summary>
        static void ExtraRowsPostfix(ref int __result)
        {
            // The row is added per call, so the count follows the bar as it is toggled, with no
            // cached state.
            bool barActive = DualHotbarPlugin.BarActive(s_currentPlayer != null
                ? s_currentPlayer()
                : Player.m_localPlayer);

            if (barActive)
            {
                // Exactly one row: the second bar occupies a single inventory row.
                __result += DualHotbarPlugin.ExtraRows;
            }
        }

        internal static void PatchQuickStack(Harmony harmony)
        {
            if (!QuickStackPresent)
            {
                return;
            }

            // Any failure inside the shield install only logs; the rest of the plugin keeps
            // running without the shield.
            try
            {
                QuickStackShield.Install(harmony);
            }
            catch (Exception e)
            {
                DualHotbarPlugin.LogWarning("Could not shield the second bar from Quick Stack Store: " + e.Message);
            }
        }
    }
}
