// Stand-in for the game engine (TMPro): TMP_Text, TextMeshProUGUI, TextMeshPro, the text enums, TMP_TextInfo with a plain layout estimate, TMPro_EventManager, ShaderUtilities.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
namespace TMPro
{
    /// <summary>
    /// Text components lay out characters on a fixed grid rather than from glyph metrics. Parse
    /// turns rich text into plain text and records link ranges, and Lines splits that text at
    /// newlines and at a per-line character count. Layout then places each character at a constant
    /// advance and line height inside the RectTransform minus margins. textInfo reruns Layout only
    /// when a property was marked dirty or the available area changed. The preferred-size, overflow
    /// and bounds queries all build on these same measurements.
    /// </summary>
    [Flags] public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    [Flags] public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public bool isVisible;
        public Vector3 topLeft, bottomLeft, topRight, bottomRight;
    }
    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int linkTextfirstCharacterIndex, linkTextLength;
        internal string id;
        public string GetLinkID() => id ?? "";
    }
    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, linkCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
    }
    public class FastAction<A>
    {
        readonly List<Action<A>> m_List = new List<Action<A>>();
        public void Add(Action<A> rhs) { if (!m_List.Contains(rhs)) m_List.Add(rhs); }
        public void Remove(Action<A> rhs) => m_List.Remove(rhs);
        public void Call(A a) { foreach (var f in m_List.ToArray()) f(a); }
    }
    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }
    public static class ShaderUtilities
    {
        public static int ID_MainTex = Shader.PropertyToID("_MainTex");
        public static int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static string Keyword_Underlay = "UNDERLAY_ON";
    }
    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        protected string m_text = "";
        TMP_FontAsset m_fontAsset;
        Material m_sharedMaterial, m_fontMaterial;
        float m_fontSize = 36f;
        Color m_outlineColor = Color.black;
        float m_outlineWidth;
        TMP_TextInfo m_textInfo;
        protected override void Awake() { m_textInfo = null; if (m_fontAsset == null) m_fontAsset = TMP_Settings.defaultFontAsset; base.Awake(); }
        public virtual string text { get => m_text; set { if (m_text == (value ?? "")) return; m_text = value ?? ""; SetLayoutDirty(); SetVerticesDirty(); TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this); } }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; m_sharedMaterial = null; SetAllDirty(); } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial ?? m_fontAsset?.material; set { m_sharedMaterial = value; SetMaterialDirty(); } }
        public virtual Material fontMaterial { get { if (m_fontMaterial == null) { var src = fontSharedMaterial; m_fontMaterial = src != null ? new Material(src) : new Material(Shader.Find("TextMeshPro/Distance Field")); m_fontMaterial.name = (src != null ? src.name : "TMP") + " (Instance)"; m_sharedMaterial = m_fontMaterial; } return m_fontMaterial; } set { m_fontMaterial = value; m_sharedMaterial = value; SetMaterialDirty(); } }
        public override Material material { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; SetLayoutDirty(); SetVerticesDirty(); } }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        /// <summary>
        /// Outline colour and width are only stored here and never reach the material, unlike
        /// TextMeshPro, which writes them to the font material.
        /// </summary>
        public Color outlineColor { get => m_outlineColor; set => m_outlineColor = value; }
        public float outlineWidth { get => m_outlineWidth; set => m_outlineWidth = value; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)((int)alignment & 0xFF00 | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & 0xFF00); set => alignment = (TextAlignmentOptions)((int)alignment & 0xFF | (int)value); }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        bool havePropertiesChanged;
        public bool isTextOverflowing { get { var r = Area(); var p = Measure(m_text, Wraps ? r.x : 0f); return p.y > r.y + 0.01f || (!Wraps && p.x > r.x + 0.01f); } }
        Vector2 m_laidFor = new Vector2(-1f, -1f);
        public TMP_TextInfo textInfo { get { var a = Area(); if (m_textInfo == null || havePropertiesChanged || a != m_laidFor) Layout(); return m_textInfo; } }
        public virtual float preferredWidth => Measure(m_text, 0f).x + margin.x + margin.z;
        public virtual float preferredHeight => Measure(m_text, Wraps ? Area().x : 0f).y + margin.y + margin.w;
        public Bounds textBounds
        {
            get
            {
                var ti = textInfo; bool any = false; Vector3 mn = Vector3.zero, mx = Vector3.zero;
                for (int i = 0; i < ti.characterCount; i++)
                {
                    var c = ti.characterInfo[i]; if (!c.isVisible) continue;
                    if (!any) { mn = c.bottomLeft; mx = c.topRight; any = true; }
                    mn = Vector3.Min(mn, c.bottomLeft); mx = Vector3.Max(mx, c.topRight);
                }
                return any ? new Bounds((mn + mx) * 0.5f, mx - mn) : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
        bool Wraps => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
        Vector2 Area() { var r = rectTransform != null ? rectTransform.rect : default; return new Vector2(r.width - margin.x - margin.z, r.height - margin.y - margin.w); }
        float Size { get { if (!enableAutoSizing) return m_fontSize; var a = Area(); for (float s = fontSizeMax; s > fontSizeMin; s -= 1f) { var p = MeasureAt(m_text, Wraps ? a.x : 0f, s); if (p.y <= a.y && p.x <= a.x) return s; } return fontSizeMin; } }
        /// <summary>
        /// Every character advances 0.55 of the font size plus characterSpacing percent, whatever
        /// the glyph, unlike TextMeshPro, which uses each glyph's metrics from the font asset.
        /// </summary>
        float Advance(float size) => size * 0.55f + size * characterSpacing / 100f;
        float LineHeight(float size) => size * 1.2f + size * lineSpacing / 100f;
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, 0f, 0f);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float wrapAt = Wraps && width > 0f ? width - margin.x - margin.z : 0f;
            return Measure(text, wrapAt) + new Vector2(margin.x + margin.z, margin.y + margin.w);
        }
        Vector2 Measure(string s, float wrapWidth) => MeasureAt(s, wrapWidth, enableAutoSizing ? Size : m_fontSize);
        Vector2 MeasureAt(string s, float wrapWidth, float size)
        {
            var lines = Lines(Parse(s, out _), wrapWidth, size);
            float w = 0f; foreach (var l in lines) w = Mathf.Max(w, l.Length * Advance(size));
            return new Vector2(w, lines.Count * LineHeight(size));
        }
        string Parse(string s, out List<TMP_LinkInfo> links)
        {
            links = new List<TMP_LinkInfo>();
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(); int open = -1; string id = null;
            for (int i = 0; i < s.Length; i++)
            {
                int close = richText && s[i] == '<' ? s.IndexOf('>', i + 1) : -1;
                // Only link, sprite and br tags affect the output. Every other tag is removed with
                // no effect on size, colour or style, unlike TextMeshPro.
                if (close > i + 1 && (char.IsLetter(s[i + 1]) || s[i + 1] == '/' || s[i + 1] == '#'))
                {
                    string tag = s.Substring(i + 1, close - i - 1);
                    if (tag.StartsWith("link", StringComparison.OrdinalIgnoreCase)) { open = sb.Length; int eq = tag.IndexOf('='); id = eq >= 0 ? tag.Substring(eq + 1).Trim('"', '\'') : ""; }
                    else if (tag.Equals("/link", StringComparison.OrdinalIgnoreCase) && open >= 0) { links.Add(new TMP_LinkInfo { textComponent = this, id = id, linkTextfirstCharacterIndex = open, linkTextLength = sb.Length - open }); open = -1; }
                    else if (tag.StartsWith("sprite", StringComparison.OrdinalIgnoreCase)) sb.Append('\uE000');
                    else if (tag.Equals("br", StringComparison.OrdinalIgnoreCase)) sb.Append('\n');
                    i = close; continue;
                }
                sb.Append(s[i]);
            }
            var plain = sb.ToString();
            if ((fontStyle & FontStyles.UpperCase) != 0) plain = plain.ToUpperInvariant(); else if ((fontStyle & FontStyles.LowerCase) != 0) plain = plain.ToLowerInvariant();
            return plain;
        }
        List<string> Lines(string plain, float wrapWidth, float size)
        {
            var res = new List<string>(); if (plain.Length == 0) return res;
            int perLine = wrapWidth > 0f ? Mathf.Max(1, Mathf.FloorToInt(wrapWidth / Mathf.Max(0.01f, Advance(size)))) : int.MaxValue;
            foreach (var para in plain.Split('\n'))
            {
                string rest = para;
                while (rest.Length > perLine)
                {
                    int cut = rest.LastIndexOf(' ', perLine); if (cut <= 0) cut = perLine;
                    res.Add(rest.Substring(0, cut)); rest = rest.Substring(cut).TrimStart(' ');
                }
                res.Add(rest);
            }
            return res;
        }
        void Layout()
        {
            var ti = m_textInfo ?? (m_textInfo = new TMP_TextInfo(this)); havePropertiesChanged = false; m_laidFor = Area();
            float size = Size; var plain = Parse(m_text, out var links); var area = Area();
            var lines = Lines(plain, Wraps ? area.x : 0f, size);
            var r = rectTransform != null ? rectTransform.rect : default; float adv = Advance(size), lh = LineHeight(size);
            if (ti.characterInfo.Length < plain.Length + 1) ti.characterInfo = new TMP_CharacterInfo[plain.Length + 1];
            var h = horizontalAlignment; var v = verticalAlignment; float total = lines.Count * lh;
            float top = r.yMax - margin.y - ((v & VerticalAlignmentOptions.Bottom) != 0 ? area.y - total : (v & (VerticalAlignmentOptions.Middle | VerticalAlignmentOptions.Geometry)) != 0 ? (area.y - total) * 0.5f : 0f);
            int ci = 0, src = 0;
            for (int ln = 0; ln < lines.Count; ln++)
            {
                string l = lines[ln]; float w = l.Length * adv;
                float x = r.xMin + margin.x + ((h & HorizontalAlignmentOptions.Right) != 0 ? area.x - w : (h & (HorizontalAlignmentOptions.Center | HorizontalAlignmentOptions.Geometry)) != 0 ? (area.x - w) * 0.5f : 0f);
                float y = top - ln * lh;
                src = plain.IndexOf(l.Length > 0 ? l : "\n", src, StringComparison.Ordinal); if (src < 0) src = ci;
                for (int k = 0; k < l.Length; k++, ci++)
                {
                    float x0 = x + k * adv;
                    ti.characterInfo[ci] = new TMP_CharacterInfo { character = l[k], index = src + k, isVisible = !char.IsWhiteSpace(l[k]) && ci < maxVisibleCharacters,
                        topLeft = new Vector3(x0, y, 0f), topRight = new Vector3(x0 + adv, y, 0f), bottomLeft = new Vector3(x0, y - size, 0f), bottomRight = new Vector3(x0 + adv, y - size, 0f) };
                }
                src += l.Length;
            }
            ti.characterCount = ci; ti.linkCount = links.Count; ti.linkInfo = links.ToArray();
            for (int i = 0; i < ti.linkCount; i++) ti.linkInfo[i].linkTextfirstCharacterIndex = CharAt(ti, ti.linkInfo[i].linkTextfirstCharacterIndex);
        }
        static int CharAt(TMP_TextInfo ti, int plainIndex) { for (int i = 0; i < ti.characterCount; i++) if (ti.characterInfo[i].index >= plainIndex) return i; return ti.characterCount; }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { Layout(); havePropertiesChanged = false; }
        /// <summary>
        /// Does nothing here, unlike TextMeshPro, which recomputes mesh padding from the material's
        /// properties.
        /// </summary>
        public virtual void UpdateMeshPadding() { }
        /// <summary>
        /// Only flags textInfo for a fresh layout and builds no mesh, unlike TextMeshPro, which
        /// queues the component for a graphic rebuild.
        /// </summary>
        public override void SetVerticesDirty() { havePropertiesChanged = true; }
    }
    public class TextMeshProUGUI : TMP_Text
    {
        protected override void OnEnable() { base.OnEnable(); }
    }
    public class TextMeshPro : TMP_Text
    {
        protected override void OnEnable() { base.OnEnable(); }
    }
    public static class TMP_Settings
    {
        static TMP_FontAsset s_Font;
        public static TMP_FontAsset defaultFontAsset { get => s_Font != null ? s_Font : (s_Font = TMP_FontAsset.Make("LiberationSans SDF", null, 90, 9, 1024, 1024)); set => s_Font = value; }
    }
    public static class TMP_TextUtilities
    {
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null || text.rectTransform == null) return -1;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 p)) return -1;
            text.ForceMeshUpdate();
            var ti = text.textInfo;
            for (int i = 0; i < ti.linkCount; i++)
            {
                var l = ti.linkInfo[i];
                for (int c = l.linkTextfirstCharacterIndex; c < l.linkTextfirstCharacterIndex + l.linkTextLength && c < ti.characterCount; c++)
                {
                    var ch = ti.characterInfo[c];
                    if (p.x >= ch.bottomLeft.x && p.x <= ch.topRight.x && p.y >= ch.bottomLeft.y && p.y <= ch.topRight.y) return i;
                }
            }
            return -1;
        }
    }
}
