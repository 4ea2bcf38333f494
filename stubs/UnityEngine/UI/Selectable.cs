// Stand-in for the game engine (UnityEngine.UI): Selectable with its transition state, Navigation, ColorBlock, SpriteState, Button, Toggle, ToggleGroup, Slider, Scrollbar, legacy InputField and Dropdown.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
namespace UnityEngine.UI
{
    public struct Navigation : IEquatable<Navigation>
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
        public bool Equals(Navigation o) => mode == o.mode;
    }
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255), pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255), disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
        };
        public bool Equals(ColorBlock o) => normalColor == o.normalColor && highlightedColor == o.highlightedColor && pressedColor == o.pressedColor && selectedColor == o.selectedColor && disabledColor == o.disabledColor && colorMultiplier == o.colorMultiplier && fadeDuration == o.fadeDuration;
        public override bool Equals(object o) => o is ColorBlock b && Equals(b);
        public override int GetHashCode() => normalColor.GetHashCode();
        public static bool operator ==(ColorBlock a, ColorBlock b) => a.Equals(b);
        public static bool operator !=(ColorBlock a, ColorBlock b) => !a.Equals(b);
    }
    public struct SpriteState : IEquatable<SpriteState>
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
        public bool Equals(SpriteState o) => highlightedSprite == o.highlightedSprite && pressedSprite == o.pressedSprite && selectedSprite == o.selectedSprite && disabledSprite == o.disabledSprite;
    }
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
        bool m_Interactable = true, m_PointerInside, m_PointerDown, m_HasSelection;
        Graphic m_TargetGraphic;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>
        /// Changing transition, colors or spriteState does not restyle the graphic until the next
        /// state change, unlike Unity's setters, which reapply the current state.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; OnSetProperty(); } }
        public bool interactable { get => m_Interactable; set { if (m_Interactable == value) return; m_Interactable = value; if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); OnSetProperty(); } }
        public Image image { get => m_TargetGraphic as Image; set => targetGraphic = value; }
        protected override void Awake() { if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable() { DoStateTransition(currentSelectionState, true); }
        protected override void OnDisable() { m_PointerInside = m_PointerDown = m_HasSelection = false; DoStateTransition(SelectionState.Normal, true); }
        bool ParentGroupAllowsInteraction()
        {
            foreach (var g in GetComponentsInParent<CanvasGroup>()) { if (!g.interactable) return false; if (g.ignoreParentGroups) break; }
            return true;
        }
        public virtual bool IsInteractable() => m_Interactable && ParentGroupAllowsInteraction();
        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                // Pressed needs the pointer both down and inside here; Unity shows Pressed while
                // the pointer is down even after it leaves.
                if (m_PointerDown && m_PointerInside) return SelectionState.Pressed;
                if (m_HasSelection) return SelectionState.Selected;
                if (m_PointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }
        void OnSetProperty() { if (isActiveAndEnabled) DoStateTransition(currentSelectionState, false); }
        /// <summary>
        /// The Animation transition does nothing here, unlike Unity, which sets the state's trigger
        /// on the Animator.
        /// </summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (transition == Transition.ColorTint && m_TargetGraphic != null)
            {
                var cb = colors;
                Color c = state == SelectionState.Highlighted ? cb.highlightedColor : state == SelectionState.Pressed ? cb.pressedColor : state == SelectionState.Selected ? cb.selectedColor : state == SelectionState.Disabled ? cb.disabledColor : cb.normalColor;
                m_TargetGraphic.CrossFadeColor(c * cb.colorMultiplier, instant ? 0f : cb.fadeDuration, true, true);
            }
            else if (transition == Transition.SpriteSwap && image != null)
            {
                var ss = spriteState;
                image.overrideSprite = state == SelectionState.Highlighted ? ss.highlightedSprite : state == SelectionState.Pressed ? ss.pressedSprite : state == SelectionState.Selected ? ss.selectedSprite : state == SelectionState.Disabled ? ss.disabledSprite : null;
            }
        }
        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            m_PointerDown = true; DoStateTransition(currentSelectionState, false);
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; m_PointerDown = false; DoStateTransition(currentSelectionState, false); }
        public virtual void OnPointerEnter(PointerEventData eventData) { m_PointerInside = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_PointerInside = false; DoStateTransition(currentSelectionState, false); }
        public virtual void OnSelect(BaseEventData eventData) { m_HasSelection = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnDeselect(BaseEventData eventData) { m_HasSelection = false; DoStateTransition(currentSelectionState, false); }
    }
    /// <summary>
    /// Only a left click presses this Button; Unity's also responds to the Submit event.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
    }
    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool m_IsOn;
        ToggleGroup m_Group;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public ToggleGroup group { get => m_Group; set { SetToggleGroup(value, true); PlayEffect(); } }
        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        protected override void OnEnable() { base.OnEnable(); SetToggleGroup(m_Group, false); PlayEffect(); }
        protected override void OnDisable() { SetToggleGroup(null, false); base.OnDisable(); }
        void SetToggleGroup(ToggleGroup g, bool setMemberValue)
        {
            if (m_Group != null) m_Group.UnregisterToggle(this);
            if (setMemberValue) m_Group = g;
            if (g != null && isActiveAndEnabled) g.RegisterToggle(this);
            if (g != null && m_IsOn && isActiveAndEnabled) g.NotifyToggleOn(this);
        }
        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            // The stub checks the toggle's own active state where Unity checks the group's, and
            // has no allowSwitchOff, so turning off the last on toggle in a group always turns it
            // back on.
            if (m_Group != null && isActiveAndEnabled && IsActive())
            {
                if (m_IsOn || !m_Group.AnyTogglesOn()) { m_IsOn = true; m_Group.NotifyToggleOn(this, sendCallback); }
            }
            PlayEffect();
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }
        /// <summary>
        /// Alpha is set at once; Unity cross-fades it over 0.1 seconds in play mode.
        /// </summary>
        void PlayEffect() { if (graphic != null) graphic.canvasRenderer.SetAlpha(m_IsOn ? 1f : 0f); }
        void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
    }
    public class ToggleGroup : UIBehaviour
    {
        readonly List<Toggle> m_Toggles = new List<Toggle>();
        public void RegisterToggle(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            // A toggle outside the group is accepted silently, unlike Unity, which throws
            // ArgumentException.
            foreach (var t in m_Toggles.ToArray()) if (t != toggle) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
        }
        public bool AnyTogglesOn() => m_Toggles.Any(t => t.isOn);
    }
    public class Slider : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        float m_Min, m_Max = 1f, m_Value;
        bool m_Whole;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// A range change redraws only if it changes the clamped value, whereas Unity always calls
        /// UpdateVisuals.
        /// </summary>
        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value, true); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_Whole; set { m_Whole = value; Set(m_Value, true); } }
        public virtual float value { get => m_Whole ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public float normalizedValue { get => m_Max == m_Min ? 0f : Mathf.InverseLerp(m_Min, m_Max, value); set => this.value = Mathf.Lerp(m_Min, m_Max, value); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        float Clamp(float v) { float c = Mathf.Clamp(v, Mathf.Min(m_Min, m_Max), Mathf.Max(m_Min, m_Max)); return m_Whole ? Mathf.Round(c) : c; }
        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Clamp(input);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }
        void UpdateVisuals()
        {
            float n = normalizedValue; bool rev = direction == Direction.RightToLeft || direction == Direction.TopToBottom; int axis = direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;
            if (fillRect != null) { Vector2 mn = Vector2.zero, mx = Vector2.one; if (rev) mn[axis] = 1f - n; else mx[axis] = n; fillRect.anchorMin = mn; fillRect.anchorMax = mx; }
            if (handleRect != null) { Vector2 mn = Vector2.zero, mx = Vector2.one; mn[axis] = mx[axis] = rev ? 1f - n : n; handleRect.anchorMin = mn; handleRect.anchorMax = mx; }
        }
        /// <summary>
        /// Dragging moves the value by delta over the slider's own length; Unity maps the pointer
        /// position inside the handle area, and a press jumps the value there.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || eventData.button != PointerEventData.InputButton.Left) return;
            var r = transform as RectTransform; if (r == null) return;
            bool h = direction == Direction.LeftToRight || direction == Direction.RightToLeft; float len = h ? r.rect.width : r.rect.height; if (len <= 0f) return;
            float d = (h ? eventData.delta.x : eventData.delta.y) / len; if (direction == Direction.RightToLeft || direction == Direction.TopToBottom) d = -d;
            normalizedValue = Mathf.Clamp01(normalizedValue + d);
        }
    }
    public class Scrollbar : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        float m_Value, m_Size = 0.2f;
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public float value { get => m_Value; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v; UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(value);
        }
        void UpdateVisuals()
        {
            if (handleRect == null) return;
            int axis = direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1; bool rev = direction == Direction.RightToLeft || direction == Direction.TopToBottom;
            float start = value * (1f - m_Size); if (rev) start = 1f - start - m_Size;
            Vector2 mn = Vector2.zero, mx = Vector2.one; mn[axis] = start; mx[axis] = start + m_Size; handleRect.anchorMin = mn; handleRect.anchorMax = mx;
        }
        /// <summary>
        /// Dragging is relative here; Unity places the handle from the pointer position.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || eventData.button != PointerEventData.InputButton.Left) return;
            var r = transform as RectTransform; if (r == null) return;
            bool h = direction == Direction.LeftToRight || direction == Direction.RightToLeft; float len = (h ? r.rect.width : r.rect.height) * (1f - m_Size); if (len <= 0f) return;
            float d = (h ? eventData.delta.x : eventData.delta.y) / len; if (direction == Direction.RightToLeft || direction == Direction.TopToBottom) d = -d;
            value = m_Value + d;
        }
    }
    public class InputField : Selectable
    {
        /// <summary>
        /// Setting text only stores it; Unity's InputField updates textComponent and raises
        /// onValueChanged.
        /// </summary>
        public string text { get; set; } = "";
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
    }
    public class Dropdown : Selectable
    {
        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        /// <summary>
        /// Setting value only stores it; Unity's Dropdown clamps it to its options, refreshes the
        /// caption and raises onValueChanged.
        /// </summary>
        public int value { get; set; }
    }
}
