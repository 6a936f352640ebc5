// Stand-in for TextMeshPro (not TMPro): text components keep their values; nothing is laid out or drawn.
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, MidlineLeft = 4097 }

    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public enum AtlasPopulationMode { Dynamic }

    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>
        /// Only copies the font's name; TextMeshPro would build an atlas texture and material from
        /// the other arguments.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = font != null ? font.name : "";
            return asset;
        }
    }

    public static class TMP_Settings
    {
        /// <summary>
        /// Always null here; TextMeshPro reads it from its settings asset.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset { get; }
    }

    public abstract class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public float lineSpacing;
        public bool enableAutoSizing;
        public bool richText = true;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public float outlineWidth;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4165 }
}
