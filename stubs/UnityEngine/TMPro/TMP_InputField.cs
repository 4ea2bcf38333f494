// Stand-in for the game engine (TMPro): TMP_InputField and TMP_Dropdown.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace TMPro
{
    /// <summary>
    /// Text edits arrive only through Update, which passes each frame's Input.inputString to
    /// ProcessText while the field is focused. Focus comes from selection, a left click or
    /// ActivateInputField, and it ends on submit, deselect or disable. Every change goes through
    /// SetText, which strips line breaks in single-line fields, truncates to characterLimit and
    /// skips equal values. It then keeps the caret in range, refreshes the label (asterisks for
    /// Password and Pin) and raises onValueChanged when asked. TMP_Dropdown likewise routes value
    /// changes through Set, which clamps to the option range and updates the caption.
    /// </summary>
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }
        string m_Text = "";
        bool m_Focused;
        int m_Caret;
        TMP_Text m_TextComponent;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; ForceLabelUpdate(); } }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public TMP_FontAsset fontAsset { get => m_TextComponent?.font; set { if (m_TextComponent != null) m_TextComponent.font = value; if (placeholder is TMP_Text p) p.font = value; } }
        public float pointSize { get => m_TextComponent != null ? m_TextComponent.fontSize : 0f; set { if (m_TextComponent != null) m_TextComponent.fontSize = value; if (placeholder is TMP_Text p) p.fontSize = value; } }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public bool isFocused => m_Focused;
        public int characterLimit { get; set; }
        public int caretPosition { get => m_Caret; set => m_Caret = Mathf.Clamp(value, 0, m_Text.Length); }
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        protected virtual void SetText(string value, bool sendCallback)
        {
            value = value ?? "";
            if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "");
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (m_Caret > m_Text.Length) m_Caret = m_Text.Length;
            ForceLabelUpdate();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }
        public void ForceLabelUpdate()
        {
            if (m_TextComponent != null) m_TextComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (placeholder != null) placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !isActiveAndEnabled) return;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
            if (!m_Focused) { m_Focused = true; m_Caret = m_Text.Length; }
        }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            onEndEdit.Invoke(m_Text);
        }
        void ProcessText(string typed)
        {
            if (!m_Focused || typed == null) return;
            foreach (char c in typed)
            {
                if (c == '\b') { if (m_Caret > 0) { int at = m_Caret - 1; SetText(m_Text.Remove(at, 1), true); m_Caret = at; } continue; }
                if (c == '\n' || c == '\r') { if (lineType != LineType.MultiLineNewline) { onSubmit.Invoke(m_Text); DeactivateInputField(); return; } }
                if (characterLimit > 0 && m_Text.Length >= characterLimit) continue;
                if ((contentType == ContentType.IntegerNumber || contentType == ContentType.Pin) && !char.IsDigit(c) && !(c == '-' && m_Caret == 0)) continue;
                if (contentType == ContentType.DecimalNumber && !char.IsDigit(c) && c != '.' && c != ',' && !(c == '-' && m_Caret == 0)) continue;
                int pos = m_Caret; SetText(m_Text.Insert(pos, c.ToString()), true); m_Caret = Mathf.Min(pos + 1, m_Text.Length);
            }
        }
        protected virtual void Update() { if (m_Focused && Input.inputString is string s && s.Length > 0) ProcessText(s); }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); onSelect.Invoke(m_Text); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); onDeselect.Invoke(m_Text); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        protected override void OnDisable() { m_Focused = false; base.OnDisable(); }
    }
    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }
        public class DropdownEvent : UnityEvent<int> { }
        int m_Value;
        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int v, bool sendCallback)
        {
            if (v == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(v, 0, Mathf.Max(0, options.Count - 1));
            RefreshShownValue();
            if (sendCallback) onValueChanged.Invoke(m_Value);
        }
        public void RefreshShownValue()
        {
            var d = options.Count > 0 && m_Value >= 0 && m_Value < options.Count ? options[m_Value] : new OptionData();
            if (captionText != null) captionText.text = d.text ?? "";
        }
    }
}
