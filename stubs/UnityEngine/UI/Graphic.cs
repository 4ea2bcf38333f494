// Stand-in for the game engine (UnityEngine.UI): Graphic, Image, RawImage, legacy Text, Mask, RectMask2D, Shadow/Outline, CanvasRenderer and the legacy text enums.
using UnityEngine.EventSystems;
namespace UnityEngine
{
    /// <summary>
    /// Imitates the UI graphics types as plain data holders: properties store values and layout
    /// sizes come from rough estimates, but nothing builds meshes, masks or draws.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }
    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        public void SetColor(Color c) => m_Color = c;
        public Color GetColor() => m_Color;
        public void SetAlpha(float a) => m_Color.a = a;
        public float GetAlpha() => m_Color.a;
    }
}
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_Default;
        protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        CanvasRenderer m_Renderer;
        public static Material defaultGraphicMaterial => s_Default != null ? s_Default : (s_Default = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set { m_Material = value; SetMaterialDirty(); } }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => null;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => m_Renderer != null ? m_Renderer : (m_Renderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>());
        protected override void OnEnable() { CanvasUpdateRegistry.Touch(); SetAllDirty(); }
        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { if (isActiveAndEnabled) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        /// <summary>
        /// Both are empty here, while Unity's Graphic registers itself for a canvas rebuild, so
        /// color, sprite, fill and material changes mark nothing dirty.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        /// <summary>
        /// Sets the renderer color at once and ignores duration and ignoreTimeScale, whereas Unity
        /// tweens it over the duration.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => canvasRenderer.SetColor(useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, canvasRenderer.GetColor().a));
    }
    public abstract class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum Origin360 { Bottom, Right, Top, Left }
        Sprite m_Sprite, m_OverrideSprite;
        float m_FillAmount = 1f;
        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set { m_OverrideSprite = value; SetAllDirty(); } }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
        public virtual float preferredWidth => overrideSprite != null ? overrideSprite.rect.width : 0f;
        public virtual float preferredHeight => overrideSprite != null ? overrideSprite.rect.height : 0f;
    }
    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetAllDirty(); } }
        public override Texture mainTexture => m_Texture;
    }
    public class Text : MaskableGraphic, ILayoutElement
    {
        string m_Text = "";
        public virtual string text { get => m_Text; set { if (m_Text == (value ?? "")) return; m_Text = value ?? ""; SetLayoutDirty(); SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        /// <summary>
        /// Estimates the width as the widest line's character count times fontSize times 0.55,
        /// where Unity measures glyphs. For example, "Hello" at size 14 gives 5 * 14 * 0.55 = 38.5.
        /// </summary>
        public virtual float preferredWidth { get { float w = 0f; foreach (var l in TextEstimate.Plain(m_Text, supportRichText).Split('\n')) w = Mathf.Max(w, l.Length * fontSize * TextEstimate.Advance); return w; } }
        public virtual float preferredHeight
        {
            get
            {
                float width = horizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0f;
                return TextEstimate.Lines(TextEstimate.Plain(m_Text, supportRichText), fontSize, width) * fontSize * TextEstimate.LineHeight * lineSpacing;
            }
        }
        public override Texture mainTexture => null;
    }
    static class TextEstimate
    {
        internal const float Advance = 0.55f, LineHeight = 1.2f;
        internal static string Plain(string s, bool rich)
        {
            if (string.IsNullOrEmpty(s) || !rich) return s ?? "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int close = s[i] == '<' ? s.IndexOf('>', i + 1) : -1;
                if (close > i + 1 && (char.IsLetter(s[i + 1]) || s[i + 1] == '/' || s[i + 1] == '#')) { i = close; continue; }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
        internal static int Lines(string plain, float size, float width)
        {
            if (string.IsNullOrEmpty(plain)) return 0;
            int lines = 0;
            foreach (var l in plain.Split('\n'))
            {
                float w = l.Length * size * Advance;
                lines += width > 0f && w > width ? Mathf.CeilToInt(w / width) : 1;
            }
            return lines;
        }
    }
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
        public Graphic graphic => GetComponent<Graphic>();
        public RectTransform rectTransform => transform as RectTransform;
    }
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Returns the local rect, while Unity's canvasRect is given in the canvas's space.
        /// </summary>
        public Rect canvasRect => rectTransform != null ? rectTransform.rect : default;
    }
    /// <summary>
    /// Shadow and Outline add nothing to the mesh here, unlike Unity.
    /// </summary>
    public class Shadow : UIBehaviour { }
    public class Outline : Shadow { }
}
