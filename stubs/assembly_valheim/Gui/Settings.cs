// Stand-in for the game (assembly_valheim): the Settings window with its tabs, Valheim.SettingsGui (tab pages, SettingsTooltip) and GUIFramework (GuiInputField).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Valheim.SettingsGui;
namespace GUIFramework
{
    public class GuiInputField : TMP_InputField { }
}
namespace Valheim.SettingsGui
{
    public abstract class SettingsBase : MonoBehaviour
    {
        public virtual void LoadSettings() { }
        public virtual void SaveSettings() { }
    }
    public class GameplaySettings : SettingsBase
    {
        /// <summary>
        /// A fixed list of six languages in this stub, unlike the game, which takes its language
        /// list from its localization data.
        /// </summary>
        public static readonly List<string> Languages = new List<string> { "English", "Swedish", "German", "French", "Spanish", "Norwegian" };
        public TMP_Text m_language;
        private string m_languageKey = "English";
        private void Awake()
        {
            var row = GuiKit.Rt(transform, "Language");
            GuiKit.Text(row, "Label", "$settings_language");
            GuiKit.Button(row, "Left", OnLanguageLeft, "<");
            m_language = GuiKit.Text(row, "Value");
            GuiKit.Button(row, "Right", OnLanguageRight, ">");
            var tip = GuiKit.Add<SettingsTooltip>(row, "Tooltip");
            tip.m_topicId = "$settings_language"; tip.m_textId = "$settings_language_tooltip";
            LoadSettings();
        }
        public override void LoadSettings() { m_languageKey = Localization.instance.GetSelectedLanguage(); UpdateLanguageText(); }
        public override void SaveSettings() => Localization.instance.SetLanguage(m_languageKey);
        private void OnLanguageLeft() { int i = Languages.IndexOf(m_languageKey); m_languageKey = Languages[(Math.Max(0, i) + Languages.Count - 1) % Languages.Count]; UpdateLanguageText(); }
        private void OnLanguageRight() { int i = Languages.IndexOf(m_languageKey); m_languageKey = Languages[(i + 1) % Languages.Count]; UpdateLanguageText(); }
        private void UpdateLanguageText() { if (m_language != null) m_language.text = Localization.instance.Localize("$language_" + m_languageKey.ToLowerInvariant()); }
    }
    /// <summary>
    /// This page, like the graphics and audio pages, neither loads nor stores its values in this
    /// stub, while the game's settings pages do both.
    /// </summary>
    public class ControlsSettings : SettingsBase
    {
        public Slider m_mouseSensitivity;
        public Toggle m_invertMouse;
        private void Awake() { m_mouseSensitivity = GuiKit.Slider(transform, "MouseSensitivity", 0.2f, 5f, 1f); m_invertMouse = GuiKit.Toggle(transform, "InvertMouse"); }
    }
    public class GraphicsSettings : SettingsBase
    {
        public Slider m_guiScale;
        private void Awake() { m_guiScale = GuiKit.Slider(transform, "GuiScale", 0.75f, 1.25f, 1f); }
    }
    public class AudioSettings : SettingsBase
    {
        public Slider m_volumeSlider;
        private void Awake() { m_volumeSlider = GuiKit.Slider(transform, "Volume", 0f, 1f, 1f); }
    }
    public class SettingsTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private static SettingsTooltip s_current;
        private static GameObject s_tooltipObject;
        public string m_topicId = "", m_textId = "";
        private GameObject m_tooltip;
        private bool m_shown;
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (s_current != null && s_current != this) s_current.Hide();
            s_current = this;
            if (s_tooltipObject == null)
            {
                var settings = GetComponentInParent<Settings>();
                s_tooltipObject = GuiKit.Go(settings != null ? settings.transform : transform.root, "SettingsTooltip");
                GuiKit.Img(s_tooltipObject.transform, "Background");
                GuiKit.Text(s_tooltipObject.transform, "Topic"); GuiKit.Text(s_tooltipObject.transform, "Text");
            }
            m_tooltip = s_tooltipObject;
            m_tooltip.SetActive(true);
            m_tooltip.transform.Find("Topic").GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topicId);
            m_tooltip.transform.Find("Text").GetComponent<TMP_Text>().text = Localization.instance.Localize(m_textId);
            m_shown = true;
        }
        public void OnPointerExit(PointerEventData eventData) => Hide();
        private void Hide()
        {
            m_shown = false;
            if (m_tooltip != null) m_tooltip.SetActive(false);
            if (s_current == this) s_current = null;
        }
        private void OnDisable() => Hide();
    }
}
public class Settings : MonoBehaviour
{
    public static Settings instance;
    internal static int s_closedFrame = -1;
    public TabHandler m_tabHandler;
    public RectTransform m_panel, m_tabContent;
    public Button m_okButton, m_backButton;
    private readonly List<SettingsBase> m_pages = new List<SettingsBase>();
    public static Settings Open(Transform parent)
    {
        if (instance != null) return instance;
        var go = GuiKit.Go(parent, "Settings");
        return go.AddComponent<Settings>();
    }
    private void Awake() => GuiKit.Build(BuildGui);
    private void BuildGui()
    {
        instance = this;
        m_panel = GuiKit.Size(GuiKit.Rt(transform, "Panel"), 900f, 700f);
        GuiKit.Img(m_panel, "Bkg");
        GuiKit.Text(m_panel, "Topic", "$settings_topic");
        var tabs = GuiKit.Size(GuiKit.Rt(m_panel, "TabButtons"), 700f, 40f);
        tabs.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 8f;
        m_tabContent = GuiKit.Rt(m_panel, "TabContent");
        m_tabHandler = tabs.gameObject.AddComponent<TabHandler>();
        m_tabHandler.m_gamepadNavigateLeft = "JoyLBumper"; m_tabHandler.m_gamepadNavigateRight = "JoyRBumper";
        AddPage<GameplaySettings>(tabs, "Gameplay", "LB");
        AddPage<ControlsSettings>(tabs, "Controls", null);
        AddPage<GraphicsSettings>(tabs, "Graphics", null);
        AddPage<AudioSettings>(tabs, "Audio", "RB");
        m_tabHandler.SetActiveTab(0, true, false);
        m_okButton = GuiKit.Button(m_panel, "Ok", OnOk, "$settings_apply");
        m_backButton = GuiKit.Button(m_panel, "Back", OnBack, "$menu_back");
    }
    private void AddPage<T>(Transform tabs, string name, string hint) where T : SettingsBase
    {
        var b = GuiKit.Size(GuiKit.Button(tabs, name, null, "$settings_" + name.ToLowerInvariant()), 160f, 40f);
        if (hint != null) GuiKit.Text(b.transform, "KeyHint", hint);
        var page = GuiKit.Add<T>(m_tabContent, name);
        m_pages.Add(page);
        m_tabHandler.AddTab(b, (RectTransform)page.transform);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void OnOk() { foreach (var p in m_pages) p.SaveSettings(); Close(); }
    public void OnBack() => Close();
    public void Close()
    {
        if (instance == this) instance = null;
        s_closedFrame = Time.frameCount;
        transform.SetParent(null, false);
        Destroy(gameObject);
        if (Menu.instance != null) Menu.instance.OnSettingsClosed();
    }
    private void Update()
    {
        if (GuiKit.Escape() || ZInput.GetButtonDown("JoyButtonB")) { ZInput.ResetButtonStatus("JoyButtonB"); OnBack(); }
    }
}
