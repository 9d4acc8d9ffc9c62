// Stand-in for the Unity engine's UI and image types (UnityEngine, UnityEngine.UI): they hold what
// the code gives them and draw nothing.
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum SpriteMeshType { FullRect, Tight }

    public class Texture2D : Object
    {
        private readonly bool m_mipChain;
        private Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_mipChain = mipChain;
            m_pixels = new Color32[width * height];
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        // A full chain halves the larger side down to one pixel.
        public int mipmapCount => m_mipChain ? (int)System.Math.Log(System.Math.Max(width, height), 2) + 1 : 1;

        public void SetPixels32(Color32[] colors)
        {
            m_pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// Nothing is uploaded and no mipmap levels are built; Unity copies the pixels to the
        /// graphics device here.
        /// </summary>
        public void Apply(bool updateMipmaps = true)
        {
        }

        internal void Load(int width, int height, byte[] rgba)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                // Pixel rows come in the decoder's order, top row first, while a Unity texture
                // starts at the bottom row. The decoder also reads formats such as BMP or TGA,
                // which Unity's LoadImage, limited to PNG and JPG, refuses.
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.Load(image.Width, image.Height, image.Data);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public class Canvas : Behaviour
    {
        public float referencePixelsPerUnit { get; set; } = 100f;

        public Canvas rootCanvas
        {
            get
            {
                Transform parent = transform.parent;
                Canvas above = parent != null ? parent.GetComponentInParent<Canvas>() : null;
                return above != null ? above.rootCanvas : this;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// This is null when the object was made without a RectTransform, whereas a Unity Graphic
        /// always has one.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Outline : Behaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    // Stand-in for TextMeshPro: text kept as set, measured by a plain estimate.
    public enum TextAlignmentOptions { Left = 257, Center = 514 }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_FontAsset : Object
    {
        // No system font is read: the asset carries the family and style it was asked for.
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            return new TMP_FontAsset { name = familyName + " " + styleName };
        }
    }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;

        // One line, each character about 0.6 of the font size wide.
        public Vector2 GetPreferredValues(string text) => new Vector2(text.Length * fontSize * 0.6f, fontSize);
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
