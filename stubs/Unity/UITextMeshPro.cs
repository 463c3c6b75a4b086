// Stand-in for TextMeshPro (TMPro.TMP_Text, TextMeshProUGUI, font and sprite assets, ShaderUtilities): no
// glyphs are drawn; texts hold their values, and ForceMeshUpdate lays the text out in rough em widths.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Horizontal alignment in the low byte, vertical in the high byte, as TextMeshPro packs them.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        Center = 0x202,
        CenterGeoAligned = 0x1020
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_SpriteAsset : ScriptableObject
    {
    }

    public static class ShaderUtilities
    {
        public static readonly string Keyword_Outline = "OUTLINE_ON";
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
    }

    public abstract class TMP_Text : Graphic
    {
        private const string DefaultShader = "TextMeshPro/Distance Field";

        /// <summary>Advance of one glyph in ems: a rough average, as no font metrics exist here.</summary>
        private const float GlyphAdvance = 0.5f;

        private const int HorizontalMask = 0xFF;
        private const int HorizontalLeft = 0x1;
        private const int HorizontalRight = 0x4;
        private const int VerticalTop = 0x100;
        private const int VerticalBottom = 0x400;

        private Material _sharedMaterial;
        private Material _instanceMaterial;
        private Bounds _textBounds;

        public virtual string text { get; set; } = string.Empty;

        public TMP_FontAsset font { get; set; }

        public TMP_SpriteAsset spriteAsset { get; set; }

        public Material fontSharedMaterial
        {
            get => _sharedMaterial;
            set => _sharedMaterial = value;
        }

        /// <summary>This text's own copy of the shared material, made on first use and then used as the shared one.</summary>
        public Material fontMaterial
        {
            get
            {
                if (_instanceMaterial == null || _sharedMaterial != _instanceMaterial)
                {
                    Material source = _sharedMaterial;
                    _instanceMaterial = source != null ? new Material(source) : new Material(Shader.Find(DefaultShader));
                    _instanceMaterial.name = (source != null ? source.name : DefaultShader) + " (Instance)";
                    _sharedMaterial = _instanceMaterial;
                }

                return _instanceMaterial;
            }
        }

        /// <summary>With auto sizing on, ForceMeshUpdate sets it to the size that fits.</summary>
        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        /// <summary>Held only: lines are never wrapped here.</summary>
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        /// <summary>Left, top, right, bottom insets of the text area.</summary>
        public Vector4 margin { get; set; }

        /// <summary>In the text's local space, as of the last ForceMeshUpdate.</summary>
        public Bounds textBounds => _textBounds;

        /// <summary>
        /// Lays the text out on one line inside the rect less the margins: each glyph (a sprite tag
        /// counts as one, other tags as none) is half an em wide and the line one em high, placed by
        /// the alignment. An inactive text is not updated unless asked to be.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !isActiveAndEnabled) return;

            RectTransform rt = rectTransform;
            Rect rect = rt != null ? rt.rect : default;
            var area = new Rect(rect.xMin + margin.x, rect.yMin + margin.w,
                rect.width - margin.x - margin.z, rect.height - margin.y - margin.w);
            int glyphs = CountGlyphs(text);
            if (enableAutoSizing) fontSize = FittingSize(area, glyphs);

            float width = glyphs * fontSize * GlyphAdvance;
            float height = glyphs > 0 ? fontSize : 0f;
            int packed = (int)alignment;
            float left = (packed & HorizontalMask) == HorizontalLeft ? area.xMin
                : (packed & HorizontalMask) == HorizontalRight ? area.xMax - width
                : area.center.x - width / 2f;
            float bottom = (packed & VerticalTop) != 0 ? area.yMax - height
                : (packed & VerticalBottom) != 0 ? area.yMin
                : area.center.y - height / 2f;
            _textBounds = new Bounds(new Vector3(left + width / 2f, bottom + height / 2f, 0f), new Vector3(width, height, 0f));
        }

        /// <summary>The largest size within the limits whose line fits the area.</summary>
        private float FittingSize(Rect area, int glyphs)
        {
            float size = glyphs > 0 ? Mathf.Min(fontSizeMax, area.width / (glyphs * GlyphAdvance)) : fontSizeMax;
            size = Mathf.Min(size, area.height);
            return Mathf.Max(size, fontSizeMin);
        }

        private static int CountGlyphs(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            int count = 0;
            for (int i = 0; i < value.Length; i++)
            {
                int close = value[i] == '<' ? value.IndexOf('>', i + 1) : -1;
                if (close < 0)
                {
                    count++;
                    continue;
                }

                if (string.CompareOrdinal(value, i + 1, "sprite", 0, 6) == 0) count++;
                i = close;
            }

            return count;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
