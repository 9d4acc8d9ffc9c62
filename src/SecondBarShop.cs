/*
 * Sells the second bar as a trade item at the trader named by HaldorName and reacts when it is
 * bought. TraderAvailableItemsPatch appends the item built by GetItem to the trader's list until
 * the player holds the SecondBarKey unique key. StoreBuyPatch compares BarActive before and after
 * a purchase, and once the bar becomes active it resizes the inventory and calls
 * SidePanels.Refresh. SidePanels remembers how far it has already moved the panels beside the
 * inventory grid and applies only the difference. The file also loads or draws the shop icon, and
 * WavDecoder turns WAV file bytes into float samples.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SyvaRio
{
    static class SecondBarShop
    {
        internal const string HaldorName = "$npc_haldor";
        internal const string SecondBarKey = "syvario_unlocked";
        const string CounterKey = "syvario_bar";
        /// <summary>
        /// A single TradeItem is created once and reused; GetItem refreshes its fields on every
        /// call.
        /// </summary>
        static Trader.TradeItem s_item;
        static Sprite s_icon;

        static Trader.TradeItem FindSack(Trader trader)
        {
            // The entry whose increment key is "invrows" serves only as a source of effects to
            // copy. The result is null when the trader has no such entry.
            foreach (Trader.TradeItem entry in trader.m_items)
                if (entry.m_incrementKey == "invrows") return entry;
            return null;
        }

        internal static Trader.TradeItem GetItem(Trader trader)
        {
            if (s_item == null)
            {
                s_item = new Trader.TradeItem
                {
                    m_stack = 1,
                    m_buyKey = SecondBarKey,
                    m_incrementKey = CounterKey,
                    m_incrementAmount = 1,
                    m_buyPlayerEffects = new EffectList()
                };
            }

            // Effects are copied from that entry when it exists. If its m_buyPlayerEffects is
            // null, the empty EffectList set above is kept.
            Trader.TradeItem sack = FindSack(trader);
            if (sack != null)
            {
                s_item.m_levelUpEffect = sack.m_levelUpEffect;
                if (sack.m_buyPlayerEffects != null) s_item.m_buyPlayerEffects = sack.m_buyPlayerEffects;
            }

            // Price, key, texts and icon are reread on each call, so config changes appear the
            // next time the list is built. A negative price becomes 0, and a null key becomes an
            // empty string.
            s_item.m_price = Mathf.Max(0, DualHotbarPlugin.PurchasePrice.Value);
            s_item.m_requiredGlobalKey = DualHotbarPlugin.RequiredGlobalKey.Value ?? string.Empty;
            s_item.m_name = DualHotbarPlugin.T("Segunda barra rápida", "Second Hotbar");
            s_item.m_tooltip = DualHotbarPlugin.T(
                "Añade una segunda fila de 8 espacios junto a tu barra rápida. La intercambias con la tecla de cambio de barra, y cada barra recuerda lo que llevabas equipado.",
                "Adds a second row of 8 slots next to your hotbar. Swap them with the bar swap key; each bar remembers what you had equipped.");
            s_item.m_icon = GetIcon();
            return s_item;
        }

        static Sprite GetIcon()
        {
            // Built on first use and cached for the rest of the session.
            if (s_icon == null) s_icon = BuildIcon();
            return s_icon;
        }

        // The shipped PNG, with a procedural fallback if the file is missing.
        static Sprite BuildIcon()
        {
            Texture2D texture = null;
            try
            {
                byte[] file = EmbeddedAssets.Read(EmbeddedAssets.ShopIcon);
                if (file != null)
                {
                    var decoded = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    // LoadImage replaces the 2x2 placeholder size with the image's own size. When
                    // it returns false, texture stays null and the fallback is drawn.
                    if (ImageConversion.LoadImage(decoded, file))
                    {
                        // Apply(true) also generates mipmaps, which makes the filter choice below
                        // pick trilinear.
                        decoded.Apply(true);
                        texture = decoded;
                    }
                }
            }
            catch (System.Exception error) { DualHotbarPlugin.LogWarning("Could not load the built-in shop icon: " + error.Message); }

            // The shop opening must never depend on the icon, so any failure
            // falls through to the procedural icon below.
            if (texture == null) texture = DrawDefaultIcon();

            // The procedural texture has no mipmaps (mipmapCount 1), so it gets bilinear
            // filtering.
            texture.filterMode = texture.mipmapCount > 1 ? FilterMode.Trilinear : FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }

        // Procedural fallback: 2x4 slots, gold on the top row, bronze below.
        static Texture2D DrawDefaultIcon()
        {
            // Every pixel starts fully transparent, so only the slot squares are visible.
            var pixels = new Color32[64 * 64];
            var clear = new Color32(0, 0, 0, 0);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = clear;

            var dark = new Color32(38, 24, 14, 255);
            var gold = new Color32(222, 170, 70, 255);
            var shine = new Color32(250, 214, 120, 255);
            var bronze = new Color32(150, 98, 52, 255);
            var bronzeShine = new Color32(188, 132, 78, 255);

            // Four 13-pixel slots with three 3-pixel gaps span 61 pixels, so left is (64-61)/2 =
            // 1, and the columns start at x 1, 17, 33 and 49.
            int slot = 13, left = (64 - (slot * 4 + 3 * 3)) / 2;
            // Unity textures count rows from the bottom, so y 34 is the upper row and y 17 the
            // lower one.
            int[] rows = { 34, 17 };
            for (int row = 0; row < 2; row++)
                for (int column = 0; column < 4; column++)
                {
                    int x = left + column * (slot + 3), y = rows[row];
                    FillRect(pixels, 64, x, y, slot, slot, dark);
                    FillRect(pixels, 64, x + 1, y + 1, slot - 2, slot - 2, row == 0 ? gold : bronze);
                    // The stripe covers rows y+9 and y+10, inset by 2 on each side, in the upper
                    // part of the 13-pixel slot.
                    FillRect(pixels, 64, x + 2, y + slot - 4, slot - 4, 2, row == 0 ? shine : bronzeShine);
                }

            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        static void FillRect(Color32[] pixels, int size, int x, int y, int width, int height, Color32 color)
        {
            // Pixels outside the size-by-size grid are skipped, so rectangles that cross an edge
            // are clipped.
            for (int row = y; row < y + height; row++)
                for (int column = x; column < x + width; column++)
                    if (column >= 0 && column < size && row >= 0 && row < size)
                        pixels[row * size + column] = color;
        }
    }

    // Adds the second bar to Haldor's stock until the player has bought it.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    static class TraderAvailableItemsPatch
    {
        static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
        {
            Player player = Player.m_localPlayer;
            // Nothing is added without a local player, when the plugin is disabled, or when
            // RequirePurchase is off.
            if (player == null || !DualHotbarPlugin.Enabled.Value || !DualHotbarPlugin.RequirePurchase.Value)
                return;
            // Only the trader matching HaldorName offers it, and only until the player has
            // SecondBarKey, which GetItem sets as the item's m_buyKey.
            if (__instance.m_name != SecondBarShop.HaldorName ||
                player.HaveUniqueKey(SecondBarShop.SecondBarKey))
                return;

            string required = DualHotbarPlugin.RequiredGlobalKey.Value;
            // An empty RequiredGlobalKey means no world key is needed.
            if (!string.IsNullOrEmpty(required) && !ZoneSystem.instance.GetGlobalKey(required))
                return;

            __result.Add(SecondBarShop.GetItem(__instance));
        }
    }

    // When a purchase unlocks the bar, the inventory and side panels are
    // updated and the player is told.
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
    static class StoreBuyPatch
    {
        static bool s_hadBar;

        /// <summary>
        /// Recorded before the purchase so the postfix can tell whether this purchase is what
        /// activated the bar.
        /// </summary>
        static void Prefix() { s_hadBar = DualHotbarPlugin.BarActive(Player.m_localPlayer); }

        static void Postfix()
        {
            Player player = Player.m_localPlayer;
            // Acts only on the change from no bar to bar. A purchase that leaves BarActive
            // unchanged does nothing here.
            if (player == null || s_hadBar || !DualHotbarPlugin.BarActive(player)) return;

            // Resizes the inventory to the row count GetVanillaRows reports for this player, now
            // that the bar is active.
            player.SetInventorySize(DualHotbarPlugin.GetVanillaRows(player));
            SidePanels.Refresh(player);
            player.Message(MessageHud.MessageType.Center,
                DualHotbarPlugin.T("Segunda barra desbloqueada", "Second hotbar unlocked"));
        }
    }

    static class SidePanels
    {
        // The panels beside the inventory grid that are moved down to make
        // room for the second bar.
        static readonly string[] PanelPaths = { "Armor", "Weight", "selected_frame/selected (2)", "selected_frame/selected (3)" };
        static InventoryGui s_gui;
        /// <summary>
        /// Total downward shift currently applied to s_gui's panels.
        /// </summary>
        static float s_applied;

        // Applies the state the panels should have: shifted for a visible
        // second bar, back to their authored place without one. Cheap to call
        // on every bar change.
        internal static void Refresh(Player player)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return;

            // a new inventory UI starts from its authored layout, so a shift
            // applied to the previous UI must not carry over
            if (gui != s_gui) { s_gui = gui; s_applied = 0f; }

            float required = 0f;
            if (DualHotbarPlugin.SidePanelsBelowBars.Value && DualHotbarPlugin.BarActive(player))
            {
                // Uses 70 when the player grid is missing.
                float slot = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementSpace : 70f;
                // Two slot heights plus the bar gap and the configured extra offset; for example,
                // slot 70, a gap of 10 and extra 0 give 150.
                required = 2f * slot + DualHotbarPlugin.CurrentGap() + DualHotbarPlugin.SidePanelsExtraOffset.Value;
            }

            // Only the difference from what is already applied is moved. Going from 150 to 0 moves
            // the panels up by 150, and a repeat call with the same value returns here.
            float delta = required - s_applied;
            if (Mathf.Approximately(delta, 0f)) return;
            foreach (string path in PanelPaths)
            {
                // Panels are looked up by path under the player UI. A missing path is skipped, but
                // s_applied still records the full shift.
                RectTransform panel = gui.m_player.Find(path) as RectTransform;
                if (panel != null) panel.anchoredPosition += new Vector2(0f, -delta);
            }
            s_applied = required;
            DualHotbarPlugin.LogInfo($"Side panels moved down by {delta:0.#} (total {required:0.#})");
        }
    }

    internal static class WavDecoder
    {
        // Parses little-endian WAV: 8/16/24/32-bit PCM and 32-bit float, mapped
        // to -1..1 floats, interleaved. Validates every size field against the
        // actual data length so a corrupted header cannot read past the end.
        internal sealed class Result
        {
            internal float[] Samples;
            internal int Channels;
            internal int Frequency;
        }

        /// <summary>
        /// Returns false with a short error text for any input it cannot use; result is set only on
        /// success.
        /// </summary>
        internal static bool TryDecode(byte[] file, out Result result, out string error)
        {
            result = null;
            error = null;
            // At least 12 bytes are needed for the RIFF tag and the WAVE tag at offset 8.
            if (file == null || file.Length < 12 || !HasTag(file, 0, "RIFF") || !HasTag(file, 8, "WAVE"))
            {
                error = "not a RIFF/WAVE file";
                return false;
            }

            int format = 0, channels = 0, frequency = 0, bits = 0;
            int dataOffset = -1, dataSize = 0;
            int position = 12;
            // Walks the chunks after the 12-byte header. Each chunk starts with a 4-byte tag and a
            // 4-byte little-endian size, so at least 8 bytes must remain.
            while (position + 8 <= file.Length)
            {
                int chunkSize = BitConverter.ToInt32(file, position + 4);
                int content = position + 8;
                int available = file.Length - content;
                // negative sizes or overruns are clamped to what is available
                int span = chunkSize < 0 || chunkSize > available ? available : chunkSize;
                // A fmt chunk shorter than 16 bytes is ignored, which leaves channels at 0 and
                // fails the check after the loop.
                if (HasTag(file, position, "fmt ") && span >= 16)
                {
                    format = BitConverter.ToUInt16(file, content);
                    channels = BitConverter.ToUInt16(file, content + 2);
                    frequency = BitConverter.ToInt32(file, content + 4);
                    bits = BitConverter.ToUInt16(file, content + 14);
                    if (format == 0xFFFE && span >= 26) format = BitConverter.ToUInt16(file, content + 24); // WAVE_FORMAT_EXTENSIBLE
                }
                else if (HasTag(file, position, "data"))
                {
                    dataOffset = content;
                    dataSize = span;
                    // Parsing stops at the first data chunk, so only chunks before it are read.
                    break;
                }

                position = content + span + (span & 1); // chunks are word-aligned
            }

            if (channels <= 0 || frequency <= 0 || dataOffset < 0)
            {
                error = "missing format or data chunk";
                return false;
            }

            bool pcm = format == 1;
            bool float32 = format == 3;
            // PCM passes with 8, 16, 24 or 32 bits; anything else passes only as 32-bit float
            // (format 3).
            if (!pcm || bits != 8 && bits != 16 && bits != 24 && bits != 32)
                if (!float32 || bits != 32)
                {
                    error = $"unsupported sample format (type {format}, {bits} bit)";
                    return false;
                }

            int bytesPerSample = bits / 8;
            // Rounds down to whole frames. For example, 1001 data bytes of 16-bit stereo give
            // 1001/2 = 500 samples, 500/2 = 250 frames, and 250*2 = 500 samples.
            int count = dataSize / bytesPerSample / channels * channels; // whole frames only
            if (count <= 0)
            {
                error = "no audio data";
                return false;
            }

            var samples = new float[count];
            for (int n = 0; n < count; n++)
            {
                int o = dataOffset + n * bytesPerSample;
                switch (bits)
                {
                    // 8-bit PCM is unsigned, with 128 as silence, so the byte is shifted by 128
                    // before scaling.
                    case 8: samples[n] = (file[o] - 128) / 128f; break;
                    case 16: samples[n] = BitConverter.ToInt16(file, o) / 32768f; break;
                    // The three bytes are placed in the top 24 bits of an int and shifted right by
                    // 8, which sign-extends. Bytes FF FF FF give -1, and dividing by 2^23 maps the
                    // value into -1..1.
                    case 24: samples[n] = ((file[o] << 8 | file[o + 1] << 16 | file[o + 2] << 24) >> 8) / 8388608f; break;
                    // 32-bit data is read as a float when the format is 3; otherwise it is read as
                    // a signed int and scaled by 2^31.
                    default: samples[n] = float32 ? BitConverter.ToSingle(file, o) : BitConverter.ToInt32(file, o) / 2147483648f; break;
                }
            }

            result = new Result { Samples = samples, Channels = channels, Frequency = frequency };
            return true;
        }

        static bool HasTag(byte[] data, int offset, string tag)
        {
            // Compares four bytes with the tag's characters. Callers keep offset+4 within the
            // array.
            for (int i = 0; i < 4; i++) if (data[offset + i] != tag[i]) return false;
            return true;
        }
    }
}
