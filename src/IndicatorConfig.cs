/*
 * Holds the indicator's settings. Bind registers two boolean switches in the BepInEx config file
 * under the "1 - General" section, and every other layout, color and text value is a read-only
 * Fixed<T> constant. Both kinds are read through .Value, so drawing code reads switches and
 * constants the same way, but only the two switches can be changed by users. The switches stay
 * null until Bind has run, so Bind has to be called before anything reads them.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SyvaRio
{
    // A fixed value that is not exposed in the config file.
    internal sealed class Fixed<T>
    {
        /// <summary>
        /// Value is set once here and has no setter, so a Fixed instance cannot change after
        /// construction.
        /// </summary>
        internal Fixed(T value) { Value = value; }
        internal T Value { get; }
    }

    internal static class IndicatorConfig
    {
        // only the show/hide switches stay visible for users
        internal static ConfigEntry<bool> ShowSquares;
        /// <summary>
        /// Both switches stay null until Bind assigns them, so reading .Value earlier throws a
        /// NullReferenceException.
        /// </summary>
        internal static ConfigEntry<bool> ShowKey;

        /// <summary>
        /// ConfigFile.Bind returns the entry already stored in the file when the key exists, so a
        /// value the user saved wins over the default true. The keys "ShowSquares" and
        /// "ShowKeyButton" are the names written to the file, so renaming them leaves saved values
        /// behind.
        /// </summary>
        internal static void Bind(ConfigFile file)
        {
            ShowSquares = file.Bind("1 - General", "ShowSquares", true,
                "Shows the two squares at the end of the hotbar (the one of the active bar has a small square inside).");
            ShowKey = file.Bind("1 - General", "ShowKeyButton", true,
                "Shows the button with the swap key at the end of the hotbar (always hidden while using a gamepad).");
        }

        // everything else is the fixed design of the plugin
        internal static readonly Fixed<float> Scale = new Fixed<float>(0.587f);
        internal static readonly Fixed<float> OffsetX = new Fixed<float>(0f);
        internal static readonly Fixed<float> OffsetY = new Fixed<float>(0f);
        internal static readonly Fixed<float> DistanceFromBar = new Fixed<float>(16f);
        internal static readonly Fixed<float> GapSquaresToKey = new Fixed<float>(13.979f);
        internal static readonly Fixed<float> SquareSize = new Fixed<float>(28.129f);
        internal static readonly Fixed<float> SquareGap = new Fixed<float>(9.959f);
        internal static readonly Fixed<float> SquareRoundness = new Fixed<float>(0.443f);
        internal static readonly Fixed<Color> SquareColor = new Fixed<Color>(new Color(1f, 1f, 1f, 1f));
        internal static readonly Fixed<float> SquareFrameThickness = new Fixed<float>(2f);
        /// <summary>
        /// All four channels are 0, so this fill color is fully transparent.
        /// </summary>
        internal static readonly Fixed<Color> SquareFillColor = new Fixed<Color>(new Color(0f, 0f, 0f, 0f));
        internal static readonly Fixed<float> SquareOutlineOpacity = new Fixed<float>(0f);
        internal static readonly Fixed<float> SquareOutlineThickness = new Fixed<float>(0.27f);
        internal static readonly Fixed<float> SquareOffsetX = new Fixed<float>(0f);
        internal static readonly Fixed<float> SquareOffsetY = new Fixed<float>(0f);
        internal static readonly Fixed<float> MarkerSize = new Fixed<float>(14.366f);
        internal static readonly Fixed<float> MarkerRoundness = new Fixed<float>(0.191f);
        /// <summary>
        /// Opaque yellow: red 1, green 1, blue 0.
        /// </summary>
        internal static readonly Fixed<Color> MarkerColor = new Fixed<Color>(new Color(1f, 1f, 0f, 1f));
        internal static readonly Fixed<float> MarkerOffsetX = new Fixed<float>(0.3f);
        internal static readonly Fixed<float> MarkerOffsetY = new Fixed<float>(0.3f);
        internal static readonly Fixed<float> KeyHeight = new Fixed<float>(31.8f);
        internal static readonly Fixed<float> KeyMinWidth = new Fixed<float>(38.4f);
        internal static readonly Fixed<float> KeyWidthPadding = new Fixed<float>(8.98f);
        internal static readonly Fixed<float> KeyGap = new Fixed<float>(6f);
        internal static readonly Fixed<float> KeyRoundness = new Fixed<float>(0.536f);
        internal static readonly Fixed<Color> KeyColor = new Fixed<Color>(new Color(1f, 1f, 1f, 1f));
        internal static readonly Fixed<float> KeyOutlineOpacity = new Fixed<float>(0.6f);
        internal static readonly Fixed<float> KeyOutlineThickness = new Fixed<float>(0f);
        internal static readonly Fixed<float> KeyOffsetX = new Fixed<float>(0f);
        internal static readonly Fixed<float> KeyOffsetY = new Fixed<float>(0f);
        internal static readonly Fixed<float> TextSize = new Fixed<float>(34f);
        /// <summary>
        /// Each channel is 10/255, about 0.039, which gives an opaque near-black.
        /// </summary>
        internal static readonly Fixed<Color> TextColor = new Fixed<Color>(new Color(0x0a / 255f, 0x0a / 255f, 0x0a / 255f, 1f));
        internal static readonly Fixed<string> TextFont = new Fixed<string>("Arial");
        internal static readonly Fixed<bool> TextBold = new Fixed<bool>(true);
        internal static readonly Fixed<float> TextOffsetX = new Fixed<float>(0f);
        internal static readonly Fixed<float> TextOffsetY = new Fixed<float>(0f);
    }
}
