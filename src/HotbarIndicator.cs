/*
 * Draws an indicator beside the main hotkey bar: two squares with a marker dot in the square of
 * the displayed row, and a row of key caps that spell out the swap shortcut. All of it is built
 * from sprites generated at runtime. UpdateFrame finds the bar once, ticks HotbarTransition and
 * calls Refresh. Refresh builds the UI lazily with Build, reapplies styling (ApplyStyle,
 * RebuildKeys, CapAt) only when marked dirty or when the shortcut changes, repositions with Layout
 * only when the bar's element count changes, and toggles the dots only when the row changes. The
 * cached "last" fields do this change detection, and Build resets them so the next Refresh
 * repaints everything.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SyvaRio;

/// <summary>
/// Indicador visual del bar activo. Las casillas, los marcadores y las cajitas de las teclas son
/// UI Images con sprites generados por el mod; no se crea ni se modifica ningún asset del juego.
/// El indicador se coloca a la derecha del último botón de la barra.
/// </summary>
internal static class HotbarIndicator
{
    /// <summary>
    /// A key cap: its rounded box image and the label child that fills it. Caps are created by
    /// CapAt and reused on later rebuilds.
    /// </summary>
    private sealed class KeyCap
    {
        public Image Box = null!;
        public TextMeshProUGUI Text = null!;
    }

    /// <summary>
    /// Child name that UpdateFrame looks up under the HUD root object.
    /// </summary>
    internal const string MainBarName = "HotKeyBar";
    /// <summary>
    /// Name of the indicator root object; RemoveClone searches a bar's children for this name.
    /// </summary>
    private const string RootName = "MivorioDualBarIndicator";

    /// <summary>
    /// Serves two roles: the centre of the 128-pixel frame texture in MakeFrameSprite, and the
    /// 64-pixel corner radius and slice border of the rounded sprite that SetCorner scales against.
    /// </summary>
    private const float RoundBorder = 64f;
    /// <summary>
    /// Maps a configured font choice to the OS family name passed to TMP_FontAsset.CreateFontAsset;
    /// a choice not in this table uses the bar's native font.
    /// </summary>
    private static readonly Dictionary<string, string> OsFonts = new Dictionary<string, string>
    {
        { "Arial", "Arial" },
        { "SegoeUI", "Segoe UI" },
        { "Verdana", "Verdana" },
        { "Tahoma", "Tahoma" },
        { "Calibri", "Calibri" },
    };

    /// <summary>
    /// Cached once found; Unity's null check treats a destroyed bar as null, so UpdateFrame looks
    /// it up again.
    /// </summary>
    private static HotkeyBar? s_mainBar;
    private static GameObject? s_root;
    private static RectTransform? s_rootRect;

    private static RectTransform? s_keysRect;
    /// <summary>
    /// Index 0 is the upper square and index 1 the lower one; the dots are children of the matching
    /// box.
    /// </summary>
    private static readonly Image[] s_boxes = new Image[2];
    private static readonly Image[] s_dots = new Image[2];
    /// <summary>
    /// Grows on demand through CapAt and is emptied only by Build; caps beyond the current token
    /// count are hidden, not removed.
    /// </summary>
    private static readonly List<KeyCap> s_caps = new List<KeyCap>();
    /// <summary>
    /// Shared white rounded sprite, created once and kept across Build calls.
    /// </summary>
    private static Sprite? s_round;
    /// <summary>
    /// Frame sprite currently shown by both squares; ApplyStyle destroys the previous one when it
    /// makes a new one.
    /// </summary>
    private static Sprite? s_frameSprite;
    private static TMP_FontAsset? s_fallbackFont;
    /// <summary>
    /// Set by the first exception in Refresh; nothing resets it, so the indicator stays off from
    /// then on.
    /// </summary>
    private static bool s_failed;

    /// <summary>
    /// Reference pixels per unit of the root canvas, or 100 when there is no canvas; SetCorner uses
    /// it to convert corner radii.
    /// </summary>
    private static float s_canvasPpu = 100f;
    /// <summary>
    /// Last vertical position computed from a real button; Layout reuses it when the bar has no
    /// readable last element.
    /// </summary>
    private static float s_lastY;

    /// <summary>
    /// Starts true so that the first Refresh applies the style.
    /// </summary>
    private static bool s_dirty = true;
    /// <summary>
    /// -1 never equals a real count, so after a reset the next Refresh always runs Layout.
    /// </summary>
    private static int s_lastCount = -1;
    private static int s_lastActive = -1;
    private static KeyboardShortcut s_lastShortcut;
    private static bool s_hasShortcut;

    /// <summary>
    /// Reflected element list of the bar; when the field is missing, Refresh sees a count of 0.
    /// </summary>
    private static readonly FieldInfo? ElementsField = AccessTools.Field(typeof(HotkeyBar), "m_elements");
    /// <summary>
    /// Resolved lazily from the runtime type of the first non-null element seen, then reused for
    /// every element.
    /// </summary>
    private static FieldInfo? s_elementGoField;

    /// <summary>
    /// Instance IDs of bars already handled by RemoveClone.
    /// </summary>
    private static readonly HashSet<int> s_cleanedBars = new HashSet<int>();
    /// <summary>
    /// Shared list returned by ElementRects and cleared on each call, so a caller must finish with
    /// it before the next call.
    /// </summary>
    private static readonly List<RectTransform?> s_rectBuffer = new List<RectTransform?>();

    /// <summary>
    /// IsBoldAsset is true when Font is itself a Bold face, so RebuildKeys adds no synthetic bold
    /// on top.
    /// </summary>
    private struct FontChoice
    {
        public TMP_FontAsset Font;
        public bool IsBoldAsset;
    }

    /// <summary>
    /// Font cache keyed by choice plus "|bold", e.g. "Arial|bold", so each asset is created once.
    /// </summary>
    private static readonly Dictionary<string, FontChoice> s_fonts = new Dictionary<string, FontChoice>();

    internal static void MarkDirty()
    {
        s_dirty = true;
    }

    /// <summary>
    /// Una pasada: localiza la barra principal y repinta el indicador.
    /// </summary>
    internal static void UpdateFrame()
    {
        var player = Player.m_localPlayer;
        // Does nothing until both the local player and the HUD exist.
        if (player == null || Hud.instance == null)
        {
            return;
        }

        if (s_mainBar == null)
        {
            var barTransform = Hud.instance.m_rootObject != null
                ? Hud.instance.m_rootObject.transform.Find(MainBarName)
                : null;
            s_mainBar = barTransform != null ? barTransform.GetComponent<HotkeyBar>() : null;
            if (s_mainBar == null)
            {
                return;
            }
        }

        // Tick runs before Refresh, which reads HotbarTransition.DisplayedRow and, through Layout,
        // HotbarTransition.OffsetY.
        HotbarTransition.Tick(s_mainBar, player);
        Refresh(s_mainBar, player);
    }

    /// <summary>Elimina, una vez por barra, un indicador que quedó colgando de ella.</summary>
    internal static void RemoveClone(HotkeyBar bar)
    {
        // HashSet.Add returns false for an ID already seen, so a later call for the same bar does
        // nothing, even if a clone has since appeared.
        if (!s_cleanedBars.Add(bar.GetInstanceID()))
        {
            return;
        }

        var clone = bar.transform.Find(RootName);
        if (clone != null)
        {
            // Destroy is deferred until the end of the frame.
            UnityEngine.Object.Destroy(clone.gameObject);
        }
    }

    // Repinta las casillas, construyendo el indicador si hace falta.
    internal static void Refresh(HotkeyBar bar, Player player)
    {
        if (s_failed)
        {
            return;
        }

        try
        {
            // The root is deactivated instead of destroyed, so showing it again later does not
            // rerun Build.
            if ((!IndicatorConfig.ShowSquares.Value && !IndicatorConfig.ShowKey.Value) || player == null || player.IsDead()
                || !DualHotbarPlugin.BarActive(player))
            {
                if (s_root != null && s_root.activeSelf)
                {
                    s_root.SetActive(false);
                }

                return;
            }

            // Se construye en el primer pintado o cuando cambia la barra.
            if (s_root == null || s_root.transform.parent != bar.transform)
            {
                // Build clears the caches, and setting s_dirty forces ApplyStyle below to restyle
                // the new objects.
                Build(bar);
                s_dirty = true;
            }

            if (!s_root!.activeSelf)
            {
                s_root.SetActive(true);
            }

            // El grupo de teclas solo se muestra con el teclado.
            bool wantKey = IndicatorConfig.ShowKey.Value && !ZInput.IsGamepadActive();
            // The SetActive call is skipped when the state already matches.
            if (s_keysRect!.gameObject.activeSelf != wantKey)
            {
                s_keysRect.gameObject.SetActive(wantKey);
            }

            var shortcut = DualHotbarPlugin.SwapKey.Value;
            bool keysChanged = false;
            // Restyles when dirty, on the first paint after Build (s_hasShortcut is false), or
            // when the shortcut changes by value. Resetting s_lastActive reapplies the dots, and
            // keysChanged forces Layout.
            if (s_dirty || !s_hasShortcut || !shortcut.Equals(s_lastShortcut))
            {
                ApplyStyle(shortcut);
                s_lastShortcut = shortcut;
                s_hasShortcut = true;
                s_dirty = false;
                s_lastActive = -1;
                keysChanged = true;
            }

            var elements = ElementsField != null
                ? ElementsField.GetValue(bar) as System.Collections.IList
                : null;
            int count = elements != null ? elements.Count : 0;
            // Layout reruns after a restyle or when the element count changes, e.g. from 8 to 10
            // buttons, which moves the indicator next to the new last button.
            if (keysChanged || count != s_lastCount)
            {
                Layout(elements, count);
                s_lastCount = count;
            }

            // A row other than 0 or 1 hides both dots.
            int row = HotbarTransition.DisplayedRow(DualHotbarPlugin.ActiveRow(player));
            if (row != s_lastActive)
            {
                s_dots[0].enabled = row == 0;
                s_dots[1].enabled = row == 1;
                s_lastActive = row;
            }

        }
        catch (System.Exception ex)
        {
            // Any exception while painting turns the indicator off through s_failed and logs the
            // error once.
            s_failed = true;
            DualHotbarPlugin.LogWarning("Hotbar indicator disabled after an error: " + ex);
        }
    }

    private static void Build(HotkeyBar bar)
    {
        // The old caps and boxes were children of the old root, so the cap list and the
        // change-detection fields are reset with it.
        if (s_root != null)
        {
            UnityEngine.Object.Destroy(s_root);
        }

        s_caps.Clear();
        s_lastCount = -1;
        s_lastActive = -1;
        s_hasShortcut = false;

        var canvas = bar.GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            // rootCanvas holds the reference PPU that applies to nested canvases.
            canvas = canvas.rootCanvas;
        }

        s_canvasPpu = canvas != null ? canvas.referencePixelsPerUnit : 100f;

        if (s_round == null)
        {
            s_round = MakeRoundedSprite(256, 64);
        }

        // Passing true includes inactive children; if no label is found, the HUD hover name's font
        // is used instead.
        var nativeLabel = bar.GetComponentInChildren<TMP_Text>(true);
        s_fallbackFont = nativeLabel != null
            ? nativeLabel.font
            : Hud.instance != null ? Hud.instance.m_hoverName.font : null;

        s_root = new GameObject(RootName, typeof(RectTransform));
        s_rootRect = (RectTransform)s_root.transform;
        s_rootRect.SetParent(bar.transform, false);
        // A left-middle pivot makes the localPosition set by Layout the indicator's left edge at
        // the bar's vertical centre.
        s_rootRect.pivot = new Vector2(0f, 0.5f);

        for (int i = 0; i < 2; i++)
        {
            s_boxes[i] = MakeImage("BarSquare" + (i + 1), s_rootRect);
            var dot = MakeImage("ActiveSquare", s_boxes[i].rectTransform);
            dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            dot.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // Dots stay hidden until Refresh picks the displayed row.
            dot.enabled = false;
            s_dots[i] = dot;
        }

        var keys = new GameObject("Keys", typeof(RectTransform));
        s_keysRect = (RectTransform)keys.transform;
        s_keysRect.SetParent(s_rootRect, false);
        s_keysRect.anchorMin = s_keysRect.anchorMax = new Vector2(0f, 0.5f);
        s_keysRect.pivot = new Vector2(0f, 0.5f);
        // A zero-size group; caps are placed from its left-middle anchor along the x axis.
        s_keysRect.sizeDelta = Vector2.zero;

        DualHotbarPlugin.LogInfo(
            $"Hotbar indicator built (canvas reference PPU {s_canvasPpu})");
    }

    /// <summary>
    /// Every image starts with the shared rounded sprite, sliced, anchored left-middle and with
    /// raycasting off, so it does not take pointer events.
    /// </summary>
    private static Image MakeImage(string name, RectTransform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        image.sprite = s_round;
        image.type = Image.Type.Sliced;
        image.raycastTarget = false;
        image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0f, 0.5f);
        image.rectTransform.pivot = new Vector2(0f, 0.5f);
        return image;
    }

    // Las cajitas de las teclas se crean aparte de los marcadores; el texto de cada una va en
    // un hijo anclado para rellenar la caja.
    private static KeyCap CapAt(int index)
    {
        // Creates every missing cap up to index, so CapAt(3) with one cap creates Key1, Key2 and
        // Key3.
        while (s_caps.Count <= index)
        {
            var box = MakeImage("Key" + s_caps.Count, s_keysRect!);

            var label = new GameObject("KeyText", typeof(RectTransform));
            label.transform.SetParent(box.rectTransform, false);
            label.SetActive(false);
            var text = label.AddComponent<TextMeshProUGUI>();
            if (s_fallbackFont != null)
            {
                text.font = s_fallbackFont;
            }

            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = false;
            text.raycastTarget = false;
            var rect = text.rectTransform;
            // The label stretches over the box; RebuildKeys later shifts it with equal min and max
            // offsets.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            label.SetActive(true);

            s_caps.Add(new KeyCap { Box = box, Text = text });
        }

        return s_caps[index];
    }

    private static void ApplyStyle(KeyboardShortcut shortcut)
    {
        float size = IndicatorConfig.SquareSize.Value;
        float gap = IndicatorConfig.SquareGap.Value;
        // Example: size 20 and gap 4 give spacing 12 and a root height of 44. The squares are
        // centred at y +12 and -12, so they span 2 to 22 and -22 to -2, with 4 units between them.
        float spacing = (size + gap) * 0.5f;
        s_rootRect!.sizeDelta = new Vector2(0f, size * 2f + gap);

        // One frame sprite is shared by both squares and is regenerated on every call.
        var frameSprite = MakeFrameSprite(size, IndicatorConfig.SquareFrameThickness.Value,
            IndicatorConfig.SquareRoundness.Value, IndicatorConfig.SquareColor.Value,
            IndicatorConfig.SquareFillColor.Value);
        for (int i = 0; i < 2; i++)
        {
            var box = s_boxes[i];
            box.gameObject.SetActive(IndicatorConfig.ShowSquares.Value);
            box.rectTransform.sizeDelta = new Vector2(size, size);
            box.rectTransform.anchoredPosition = new Vector2(
                IndicatorConfig.SquareOffsetX.Value,
                (i == 0 ? spacing : -spacing) + IndicatorConfig.SquareOffsetY.Value);
            // Simple rather than sliced, because the frame sprite already has the configured
            // roundness baked in.
            box.type = Image.Type.Simple;
            box.sprite = frameSprite;
            box.color = Color.white;
            StyleOutline(box, IndicatorConfig.SquareOutlineOpacity.Value, IndicatorConfig.SquareOutlineThickness.Value);

            float dotSize = IndicatorConfig.MarkerSize.Value;
            var dot = s_dots[i];
            dot.rectTransform.sizeDelta = new Vector2(dotSize, dotSize);
            dot.rectTransform.anchoredPosition = new Vector2(
                IndicatorConfig.MarkerOffsetX.Value, IndicatorConfig.MarkerOffsetY.Value);
            dot.color = IndicatorConfig.MarkerColor.Value;
            // The dot keeps the sliced rounded sprite, so its corner radius comes from SetCorner.
            SetCorner(dot, dotSize, IndicatorConfig.MarkerRoundness.Value);
        }

        // El sprite del marco anterior, ya sin uso, se destruye.
        if (s_frameSprite != null && s_frameSprite != frameSprite)
        {
            // The texture is destroyed separately, because destroying a Sprite does not free its
            // texture.
            UnityEngine.Object.Destroy(s_frameSprite.texture);
            UnityEngine.Object.Destroy(s_frameSprite);
        }

        s_frameSprite = frameSprite;

        // El grupo de teclas arranca donde terminan las casillas (o en el origen si están
        // ocultas) y se mueve aparte con su propio bloque de parámetros.
        float keysBase = IndicatorConfig.ShowSquares.Value ? size + IndicatorConfig.GapSquaresToKey.Value : 0f;
        s_keysRect!.anchoredPosition = new Vector2(
            keysBase + IndicatorConfig.KeyOffsetX.Value, IndicatorConfig.KeyOffsetY.Value);
        RebuildKeys(shortcut);
    }

    /// <summary>
    /// Sprite para la caja de la casilla: un marco redondeado con relleno interior. En los
    /// píxeles transparentes se graba el rgb del marco.
    /// </summary>
    private static Sprite MakeFrameSprite(
        float sizeUnits, float thicknessUnits, float roundness, Color frame, Color fill)
    {
        // Each pixel gets a signed distance to a rounded square of half-size 64 with corner radius
        // baseRadius; the distance is negative inside. Clamp01(0.5 - distance) blends edges over
        // about one pixel. Example: roundness 0.5 gives a radius of 32 pixels.
        const int size = 128;
        float baseRadius = Mathf.Clamp01(roundness) * 0.5f * size;
        // Thickness is taken as a fraction of the square size, capped at half; e.g. 2 units on a
        // 20-unit square gives 0.1 × 128 = 12.8 pixels. Max(0.01) avoids dividing by zero.
        float thicknessPixels = Mathf.Clamp(thicknessUnits / Mathf.Max(0.01f, sizeUnits), 0f, 0.5f) * size;
        var pixels = new Color32[size * size];
        for (int py = 0; py < size; py++)
        {
            for (int px = 0; px < size; px++)
            {
                float qx = px + 0.5f - RoundBorder;
                float qy = py + 0.5f - RoundBorder;
                float dx = Mathf.Abs(qx) - (RoundBorder - baseRadius);
                float dy = Mathf.Abs(qy) - (RoundBorder - baseRadius);
                float distance = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f))
                    + Mathf.Min(Mathf.Max(dx, dy), 0f) - baseRadius;
                float shapeCoverage = Mathf.Clamp01(0.5f - distance);
                // The fill is the same shape shrunk by the frame thickness; the frame alpha is
                // shape coverage minus fill coverage.
                float fillCoverage = Mathf.Clamp01(0.5f - (distance + thicknessPixels));
                float aShape = Mathf.Clamp01(shapeCoverage - fillCoverage) * frame.a;
                float aFill = fillCoverage * fill.a;
                float total = aShape + aFill;
                // aShape + aFill never exceeds the shape coverage, so alpha stays at most 255.
                // Colour is the alpha-weighted mix of frame and fill. Fully transparent pixels
                // keep the frame rgb, so filtering across the edge blends toward the frame colour.
                pixels[py * size + px] = total <= 0.0001f
                    ? new Color32((byte)(frame.r * 255f), (byte)(frame.g * 255f), (byte)(frame.b * 255f), 0)
                    : new Color32(
                        (byte)((frame.r * aShape + fill.r * aFill) / total * 255f),
                        (byte)((frame.g * aShape + fill.g * aFill) / total * 255f),
                        (byte)((frame.b * aShape + fill.b * aFill) / total * 255f),
                        (byte)(total * 255f));
            }
        }

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
        };
        texture.SetPixels32(pixels);
        // Apply(true) builds the mipmaps used by trilinear filtering.
        texture.Apply(true);
        return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

    private static void RebuildKeys(KeyboardShortcut shortcut)
    {
        var tokens = Tokens(shortcut);
        var choice = GetFont();
        // Synthetic bold is added only when bold is requested and the asset is not already the
        // Bold face.
        FontStyles styles = IndicatorConfig.TextBold.Value && !choice.IsBoldAsset ? FontStyles.Bold : FontStyles.Normal;
        float height = IndicatorConfig.KeyHeight.Value;
        float cursor = 0f;
        // Las cajitas que sobran se apagan.
        for (int i = 0; i < s_caps.Count || i < tokens.Count; i++)
        {
            if (i >= tokens.Count)
            {
                s_caps[i].Box.gameObject.SetActive(false);
                continue;
            }

            var cap = CapAt(i);
            cap.Box.gameObject.SetActive(true);
            var text = cap.Text;
            if (choice.Font != null)
            {
                text.font = choice.Font;
            }

            text.fontStyle = styles;
            text.fontSize = IndicatorConfig.TextSize.Value;
            text.color = IndicatorConfig.TextColor.Value;
            text.text = tokens[i];
            // The same offset on both corners moves the label without resizing it.
            text.rectTransform.offsetMin = new Vector2(IndicatorConfig.TextOffsetX.Value, IndicatorConfig.TextOffsetY.Value);
            text.rectTransform.offsetMax = new Vector2(IndicatorConfig.TextOffsetX.Value, IndicatorConfig.TextOffsetY.Value);

            // Width is the larger of the minimum width and the text width plus padding. Example:
            // text widths 30 and 20 with gap 4 place the caps at x 0 and x 34.
            float width = Mathf.Max(IndicatorConfig.KeyMinWidth.Value,
                text.GetPreferredValues(tokens[i]).x + IndicatorConfig.KeyWidthPadding.Value);
            cap.Box.rectTransform.sizeDelta = new Vector2(width, height);
            cap.Box.rectTransform.anchoredPosition = new Vector2(cursor, 0f);
            cap.Box.color = IndicatorConfig.KeyColor.Value;
            // The radius is relative to the cap height, so roundness 1 gives pill-shaped ends.
            SetCorner(cap.Box, height, IndicatorConfig.KeyRoundness.Value);
            StyleOutline(cap.Box, IndicatorConfig.KeyOutlineOpacity.Value, IndicatorConfig.KeyOutlineThickness.Value);
            cursor += width + IndicatorConfig.KeyGap.Value;
        }
    }

    /// <summary>
    /// Coloca el indicador a la derecha del último botón de la barra, a su altura.
    /// </summary>
    private static void Layout(System.Collections.IList? elements, int count)
    {
        float tailX = 0f;
        float y = s_lastY;
        var rect = LastElementRect(elements, count);
        if (rect != null)
        {
            var pos = rect.localPosition;
            var scale = rect.localScale;
            // The right edge of the last button in the bar's local space. Example: x 300,
            // rect.xMax 35 and scale 1 give tailX 335. Without a button, x stays 0 and y keeps the
            // last known value.
            tailX = pos.x + rect.rect.xMax * Mathf.Abs(scale.x);
            // HotbarTransition.OffsetY is subtracted, so the indicator does not follow the bar's
            // transition offset.
            y = pos.y - HotbarTransition.OffsetY + rect.rect.center.y * Mathf.Abs(scale.y);
            s_lastY = y;
        }

        // Scale is floored at 0.1. DistanceFromBar is multiplied by the scale, but OffsetX is not.
        float uniformScale = Mathf.Max(0.1f, IndicatorConfig.Scale.Value);
        s_rootRect!.localScale = new Vector3(uniformScale, uniformScale, 1f);
        s_rootRect.localPosition = new Vector3(
            tailX + IndicatorConfig.DistanceFromBar.Value * uniformScale + IndicatorConfig.OffsetX.Value,
            y + IndicatorConfig.OffsetY.Value,
            0f);
    }

    /// <summary>
    /// Las cajas de los botones de la barra, en su orden, leídas del `m_go` de cada elemento.
    /// </summary>
    internal static List<RectTransform?> ElementRects(HotkeyBar bar)
    {
        // Null entries are kept, so indexes in the result match the bar's elements.
        s_rectBuffer.Clear();
        var elements = ElementsField != null
            ? ElementsField.GetValue(bar) as System.Collections.IList
            : null;
        if (elements == null)
        {
            return s_rectBuffer;
        }

        for (int i = 0; i < elements.Count; i++)
        {
            var e = elements[i];
            RectTransform? element = null;
            if (e != null)
            {
                s_elementGoField ??= AccessTools.Field(e.GetType(), "m_go");
                var go = s_elementGoField != null
                    ? s_elementGoField.GetValue(e) as GameObject
                    : null;
                element = go != null ? go.transform as RectTransform : null;
            }

            s_rectBuffer.Add(element);
        }

        return s_rectBuffer;
    }

    /// <summary>
    /// count comes from the same list in Refresh; 0 or a null element gives null, and Layout then
    /// falls back to s_lastY.
    /// </summary>
    private static RectTransform? LastElementRect(System.Collections.IList? elements, int count)
    {
        if (elements == null || count <= 0)
        {
            return null;
        }

        var element = elements[count - 1];
        if (element == null)
        {
            return null;
        }

        s_elementGoField ??= AccessTools.Field(element.GetType(), "m_go");
        var go = s_elementGoField != null
            ? s_elementGoField.GetValue(element) as GameObject
            : null;
        return go != null ? go.transform as RectTransform : null;
    }

    private static void StyleOutline(Image image, float opacity, float thickness)
    {
        // The outline is added once per image and restyled on later calls. With useGraphicAlpha
        // off, its alpha is the opacity alone, not the image's alpha times the opacity.
        var outline = image.GetComponent<Outline>();
        if (outline == null)
        {
            outline = image.gameObject.AddComponent<Outline>();
            outline.useGraphicAlpha = false;
        }

        // Below the thresholds the outline is disabled, but its colour and distance are still
        // stored.
        bool visible = opacity > 0.001f && thickness > 0.001f;
        outline.enabled = visible;
        outline.effectColor = new Color(0f, 0f, 0f, opacity);
        // (thickness, -thickness) offsets the outline toward the lower right.
        outline.effectDistance = new Vector2(thickness, -thickness);
    }

    private static void SetCorner(Image image, float height, float roundness)
    {
        // Makes the 64-pixel sliced corner draw at the wanted radius. Example: height 20 and
        // roundness 1 give radius 10. At PPU 100, unitsPerPixel is 1 and the multiplier is 6.4.
        // The radius floor of 0.5 keeps the multiplier finite when roundness is 0.
        float radius = height * 0.5f * Mathf.Clamp01(roundness);
        float unitsPerPixel = 100f / Mathf.Max(0.01f, s_canvasPpu);
        image.pixelsPerUnitMultiplier = RoundBorder / (Mathf.Max(0.5f, radius) * unitsPerPixel);
    }

    // La fuente: una de las cinco del SO, creada como asset en tiempo de ejecución, o la
    // fuente nativa de la barra para cualquier otra opción.
    private static FontChoice GetFont()
    {
        string choice = IndicatorConfig.TextFont.Value;
        bool bold = IndicatorConfig.TextBold.Value;
        string key = choice + (bold ? "|bold" : "");
        FontChoice font;
        if (!s_fonts.TryGetValue(key, out font))
        {
            font = CreateFont(choice, bold);
            s_fonts[key] = font;
        }

        return font;
    }

    private static FontChoice CreateFont(string choice, bool bold)
    {
        // Choices not in OsFonts skip creation and get the fallback font.
        if (OsFonts.TryGetValue(choice, out var internalFamily))
        {
            try
            {
                // Si la familia no tiene "Bold" se usa la Regular.
                TMP_FontAsset? font = null;
                bool isBold = false;
                if (bold)
                {
                    // Sampled at point size 90. If the Bold face cannot be created, the Regular
                    // face is used and isBold stays false.
                    font = TMP_FontAsset.CreateFontAsset(internalFamily, "Bold", 90);
                    isBold = font != null;
                }

                if (font == null)
                {
                    font = TMP_FontAsset.CreateFontAsset(internalFamily, "Regular", 90);
                }

                if (font != null)
                {
                    font.name = "MivorioOS-" + choice + (isBold ? "-Bold" : "");
                    return new FontChoice { Font = font, IsBoldAsset = isBold };
                }
            }
            catch (System.Exception ex)
            {
                DualHotbarPlugin.LogWarning(
                    "Could not create the font '" + internalFamily + "' for the hotbar indicator: " + ex.Message);
            }
        }

        // Reached for unlisted choices, failed creation or an exception; the result is cached in
        // s_fonts like any other.
        return new FontChoice { Font = s_fallbackFont!, IsBoldAsset = false };
    }

    // La tecla combinada como las cajitas de texto a pintar: los modificadores y la tecla; con
    // el enlace vacío la lista queda sin teclas.
    private static List<string> Tokens(KeyboardShortcut shortcut)
    {
        var tokens = new List<string>();
        // Modifiers come first in the shortcut's order, then the main key; e.g. LeftControl with Q
        // gives "Ctrl" and "Q".
        foreach (var modifier in shortcut.Modifiers)
        {
            tokens.Add(KeyName(modifier));
        }

        if (shortcut.MainKey != KeyCode.None)
        {
            tokens.Add(KeyName(shortcut.MainKey));
        }

        return tokens;
    }

    private static string KeyName(KeyCode key)
    {
        // Left and right modifiers share one label. Some keys pass a Spanish and an English text
        // to DualHotbarPlugin.T.
        switch (key)
        {
            case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
            case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
            case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
            case KeyCode.LessThan: return "<";
            case KeyCode.GreaterThan: return ">";
            case KeyCode.Comma: return ",";
            case KeyCode.Period: return ".";
            case KeyCode.Minus: return "-";
            case KeyCode.Equals: return "=";
            case KeyCode.Slash: return "/";
            case KeyCode.Backslash: return "\\";
            case KeyCode.BackQuote: return "`";
            case KeyCode.Semicolon: return ";";
            case KeyCode.Quote: return "'";
            case KeyCode.LeftBracket: return "[";
            case KeyCode.RightBracket: return "]";
            case KeyCode.Return: return "Enter";
            case KeyCode.Space: return DualHotbarPlugin.T("Espacio", "Space");
            case KeyCode.CapsLock: return DualHotbarPlugin.T("Bloq Mayús", "Caps");
            case KeyCode.PageUp: return DualHotbarPlugin.T("RePag", "PgUp");
            case KeyCode.PageDown: return DualHotbarPlugin.T("AvPag", "PgDn");
            case KeyCode.Home: return DualHotbarPlugin.T("Inicio", "Home");
            case KeyCode.End: return DualHotbarPlugin.T("Fin", "End");
            case KeyCode.UpArrow: return "↑";
            case KeyCode.DownArrow: return "↓";
            case KeyCode.LeftArrow: return "←";
            case KeyCode.RightArrow: return "→";
            case KeyCode.Mouse0: return "M1";
            case KeyCode.Mouse1: return "M2";
            case KeyCode.Mouse2: return "M3";
            case KeyCode.Mouse3: return "M4";
            case KeyCode.Mouse4: return "M5";
            default:
                string name = key.ToString();
                // Digit keys drop the prefix (Alpha1 gives "1"), keypad keys get "Num" (Keypad5
                // gives "Num5"), and other keys use the enum name, e.g. "F5".
                if (name.StartsWith("Alpha"))
                {
                    return name.Substring(5);
                }

                if (name.StartsWith("Keypad"))
                {
                    return "Num" + name.Substring(6);
                }

                return name;
        }
    }

    /// <summary>
    /// White square with rounded corners. Each pixel measures its distance to the nearest point of
    /// the inner square inset by radius, and alpha ramps over one pixel at that distance. The slice
    /// border equals the radius, so sliced images stretch the middle and keep the corners;
    /// Image.color tints it.
    /// </summary>
    private static Sprite MakeRoundedSprite(int size, int radius)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
        };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float cx = x + 0.5f;
                float cy = y + 0.5f;
                float ex = Mathf.Clamp(cx, radius, size - radius);
                float ey = Mathf.Clamp(cy, radius, size - radius);
                float distance = Mathf.Sqrt((cx - ex) * (cx - ex) + (cy - ey) * (cy - ey));
                byte alpha = (byte)Mathf.RoundToInt(
                    Mathf.Clamp01(radius - distance + 0.5f) * 255f);
                pixels[y * size + x] = new Color32(255, 255, 255, alpha);
            }
        }

        tex.SetPixels32(pixels);
        tex.Apply(true);
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f,
            0, SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
    }
}
