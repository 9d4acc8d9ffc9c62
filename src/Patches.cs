/*
 * Redirects the game's hotbar queries to the active inventory row. Harmony prefixes on
 * Inventory.GetBoundItems and Inventory.GetHotbar answer from that row and skip the original, and
 * the UseHotbarItem prefix uses items on the active row when it is not row 0. HotbarTransition
 * runs a two-phase fade and slide when the row changes: Begin starts it, Tick advances it each
 * frame, and Reapply restores its alpha and offset after the bar lays out its elements. While the
 * Out phase runs, DisplayedRow keeps reporting the leaving row, which GetBoundItems uses. All
 * animation state is static and shared by these calls.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace SyvaRio
{
    // While the transition plays, the leaving bar keeps its slots so its items
    // stay bound until the end.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetBoundItems))]
    internal static class GetBoundItemsPatch
    {
        private static bool Prefix(Inventory __instance, List<ItemDrop.ItemData> bound)
        {
            // Applies also yields the player. When it fails, the prefix returns true and the
            // original method runs unchanged.
            if (!HotbarRows.Applies(__instance, out Player player)) return true;

            // During the Out phase this is the leaving row, so its items stay bound until the In
            // phase begins.
            int row = HotbarTransition.DisplayedRow(DualHotbarPlugin.ActiveRow(player));
            // Returning false below skips the original, so the list must be filled completely
            // here. Clearing it first drops anything the caller passed in.
            bound.Clear();
            foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                if (item.m_gridPos.y == row) bound.Add(item);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetHotbar))]
    internal static class GetHotbarPatch
    {
        private static bool Prefix(Inventory __instance, bool includeEmpty,
            ref List<ItemDrop.ItemData> __result)
        {
            if (!HotbarRows.Applies(__instance, out Player player)) return true;

            int row = DualHotbarPlugin.ActiveRow(player);
            List<ItemDrop.ItemData> items = __instance.GetAllItems()
                .Where(item => item.m_gridPos.y == row).ToList();
            if (!includeEmpty)
            {
                // Without empty slots, the result is just the row's items ordered by column, so
                // its indices stop matching columns as soon as any slot is empty.
                __result = items.OrderBy(item => item.m_gridPos.x).ToList();
                return false;
            }

            // keep positional indices (null for empty slots) so vanilla item
            // equipping keeps working on this bar
            var bar = new List<ItemDrop.ItemData>();
            // The list gets exactly 8 entries, one per column 0..7. An item in column 8 or higher
            // is left out, and when two items share a column, FirstOrDefault takes the first in
            // inventory order.
            for (int column = 0; column < 8; column++)
            {
                bar.Add(items.FirstOrDefault(item => item.m_gridPos.x == column));
            }
            __result = bar;
            return false;
        }
    }

    // keys 1..8 use the active bar when it is not the first row
    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
    internal static class UseHotbarItemPatch
    {
        private static bool Prefix(Player __instance, int index)
        {
            // Remote players and players without the second bar fall through to the original
            // method.
            if (__instance != Player.m_localPlayer || !DualHotbarPlugin.BarActive(__instance))
                return true;
            int row = DualHotbarPlugin.ActiveRow(__instance);
            if (row == 0) return true;

            // the item on the bar is looked up explicitly on the active row
            ItemDrop.ItemData item = __instance.GetInventory().GetItemAt(index - 1, row);
            if (item != null)
                __instance.UseItem(null, item, false);
            // Returning false even when the slot is empty keeps the original method from running
            // for any non-zero row.
            return false;
        }
    }

    internal static class TransitionConfig
    {
        /// <summary>
        /// Tick treats "Slide" as fade plus vertical slide, Enabled treats "None" as off, and any
        /// other string fades without moving.
        /// </summary>
        internal static readonly Fixed<string> Style = new Fixed<string>("Slide");
        /// <summary>
        /// Full length of both phases together, in seconds. Each phase takes half, so 0.15 s with
        /// this value.
        /// </summary>
        internal static readonly Fixed<float> Duration = new Fixed<float>(0.30f);
        internal static readonly Fixed<float> SlideDistance = new Fixed<float>(18f);
    }

    internal static class HotbarTransition
    {
        private enum Phase { Idle, Out, In }

        private static Phase s_phase = Phase.Idle;
        private static int s_displayedRow;
        private static float s_t;
        private static float s_alpha = 1f;
        private static float s_fromAlpha = 1f;
        private static float s_offset;
        private static float s_fromOffset;
        /// <summary>
        /// -1 when the arriving row is 0, otherwise +1; it sets which way the slide moves.
        /// </summary>
        private static float s_direction;
        private static float s_lastTick;

        internal static float OffsetY => s_offset;
        /// <summary>
        /// Durations at or below 0.02 s count as disabled, so Begin snaps straight to the final
        /// state.
        /// </summary>
        private static bool Enabled =>
            TransitionConfig.Style.Value != "None" && TransitionConfig.Duration.Value > 0.02f;

        // Row the game reads while the current transition is showing.
        internal static int DisplayedRow(int actualRow)
        {
            return s_phase == Phase.Out ? s_displayedRow : actualRow;
        }

        internal static void Begin(int leavingRow, int arrivingRow)
        {
            // The refresh is requested before the Enabled check, so it happens whether or not the
            // animation runs.
            Compat.RequestHotbarRefresh(Player.m_localPlayer);
            if (!Enabled)
            {
                s_phase = Phase.Idle;
                s_alpha = 1f;
                s_offset = 0f;
                return;
            }

            // If a switch happens while the old animation is still running, the
            // last row to leave remains the one being animated.
            if (s_phase != Phase.Out) s_displayedRow = leavingRow;
            s_direction = arrivingRow == 0 ? -1f : 1f;
            // Starting from the current alpha and offset instead of 1 and 0 lets a switch made
            // mid-animation continue from where the bar already is.
            s_fromAlpha = s_alpha;
            s_fromOffset = s_offset;
            s_phase = Phase.Out;
            s_t = 0f;
            s_lastTick = UnityEngine.Time.unscaledTime;
        }

        // The hotbar recomputes element positions every frame, so a move
        // applied once gets reset. Re-applying here keeps the animation on top
        // of that.
        internal static void Reapply(HotkeyBar bar)
        {
            if (s_phase != Phase.Idle) Apply(bar);
        }

        internal static void Tick(HotkeyBar bar, Player player)
        {
            if (s_phase == Phase.Idle) return;

            Compat.RequestHotbarRefresh(player);

            float now = UnityEngine.Time.unscaledTime;
            // A gap of more than one second since the previous Tick ends the animation at once,
            // with full alpha and no offset.
            if (now - s_lastTick > 1f) { Reset(bar); return; }
            s_lastTick = now;

            float half = UnityEngine.Mathf.Max(0.01f, TransitionConfig.Duration.Value * 0.5f);
            bool slide = TransitionConfig.Style.Value == "Slide";
            float distance = TransitionConfig.SlideDistance.Value;

            // Frame time is capped at 0.1 s, so one long frame advances at most 0.1/half; with
            // half at 0.15 that is two thirds of a phase.
            s_t += UnityEngine.Mathf.Min(0.1f, UnityEngine.Time.unscaledDeltaTime) / half;
            // Smoothstep easing: t 0.25 gives 0.15625, and t 0.5 gives 0.5.
            float k = Ease(UnityEngine.Mathf.Clamp01(s_t));

            if (s_phase == Phase.Out)
            {
                s_alpha = UnityEngine.Mathf.Lerp(s_fromAlpha, 0f, k);
                // With SlideDistance 18, the leaving row moves toward +18 or -18, depending on
                // s_direction, while fading to 0.
                s_offset = slide ? UnityEngine.Mathf.Lerp(s_fromOffset, s_direction * distance, k) : 0f;
                if (s_t >= 1f) { s_phase = Phase.In; s_t = 0f; }
            }
            else
            {
                s_alpha = k;
                // The arriving row starts on the opposite side, at -s_direction*distance, and
                // eases back to 0 as alpha rises to 1.
                s_offset = slide ? -s_direction * distance * (1f - k) : 0f;
                if (s_t >= 1f) { s_phase = Phase.Idle; s_alpha = 1f; s_offset = 0f; }
            }

            Apply(bar);
        }

        private static float Ease(float t) => t * t * (3f - 2f * t);

        private static void Reset(HotkeyBar bar)
        {
            s_phase = Phase.Idle;
            s_alpha = 1f;
            s_offset = 0f;
            Apply(bar);
        }

        private static void Apply(HotkeyBar bar)
        {
            if (bar == null) return;
            var rects = HotbarIndicator.ElementRects(bar);
            for (int i = 0; i < rects.Count; i++)
            {
                UnityEngine.RectTransform rect = rects[i];
                if (rect == null) continue;

                UnityEngine.CanvasGroup group = rect.GetComponent<UnityEngine.CanvasGroup>();
                // A CanvasGroup is added on first use so the element's alpha, including its
                // children, can be set.
                if (group == null) group = rect.gameObject.AddComponent<UnityEngine.CanvasGroup>();
                group.alpha = s_alpha;

                // x is rebuilt as element index times m_elementSpace, so the slide changes only y.
                // This overwrites any x the bar itself set.
                rect.localPosition = new UnityEngine.Vector3(
                    i * bar.m_elementSpace, s_offset, rect.localPosition.z);
            }
        }
    }
}
