using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static CydaDor.AppearanceWindow;

namespace CydaDor;

// The mod's settings: its config entries page by page (one page per section, the elements together on
// one), each changed live by the control of its kind, and the hotkeys page with every mod's keys and
// their clashes. It opens on its own (the settings key, pad A on the menus) or as the "Runeheim" page
// inside the game's Settings; from here the Appearance window and the layout editor open.
public class SettingsWindow : MonoBehaviour
{
  static SettingsWindow win, emb;
  public static bool IsOpen => win != null && win.gameObject.activeSelf;
  // The frame the window last closed on, so the Escape that closed it walks no menu too.
  public static int ClosedFrame = -9;
  public static bool EmbeddedOpen => emb != null;
  public static bool EmbeddedController => emb != null && emb.controller;

  const float P = 20, LeftW = 200, CtrlW = 240, RowH = 54, FootH = 48;
  const string Hotkeys = "Hotkeys", Elements = "Elements";

  RectTransform frame, pages, rowsContent, overlay;
  ScrollRect rowsScroll;
  TMP_Text pageTitle;
  Vector2 size;
  bool controller, capturing, appearanceWas;
  string page = "General";
  readonly List<(Slider model, ConfigEntry<float> entry, TMP_Text num)> sliders = new();
  TabHandler tabs;
  int tabAt = -1;
  readonly List<(TMP_InputField field, ConfigEntry<string> entry)> fields = new();
  readonly List<string> pageNames = new();

  public static void Toggle()
  {
    if (IsOpen) Close();
    else Open();
  }

  static void Open()
  {
    var gui = GUIManager.CustomGUIFront;
    if (gui == null) return;
    if (win == null)
    {
      var go = new GameObject("CydaDor_Settings", typeof(RectTransform));
      var r = (RectTransform)go.transform;
      r.SetParent(gui.transform, false);
      UiRoot.FitToGuiScale(r);
      win = go.AddComponent<SettingsWindow>();
      using (Appearance.Use(UiPart.Windows)) win.Build(r, new Vector2(1000, 680), true);
    }
    win.gameObject.SetActive(true);
    win.transform.SetAsLastSibling();
    win.Rebuild();
    InputHold.Set("settings", true);
  }

  static void Close()
  {
    if (!IsOpen) return;
    RhDropdown.CloseAny();
    win.gameObject.SetActive(false);
    InputHold.Set("settings", false);
    ClosedFrame = Time.frameCount;
  }

  // Our page inside the game's Settings, where its own page shows; on the controller tab it stands beside
  // that page instead, so the game's controller page stays readable.
  public static void OpenEmbedded(Settings s, bool controller = false)
  {
    if (s == null) return;
    CloseEmbedded();
    RectTransform panel = s.transform.Find("Panel") as RectTransform ?? (RectTransform)s.transform;
    TabHandler th = s.GetComponentInChildren<TabHandler>();
    RectTransform vanilla = null;
    if (th != null)
    {
      int i = th.GetActiveTab();
      if (i >= 0 && i < th.m_tabs.Count && th.m_tabs[i].m_page != null) vanilla = th.m_tabs[i].m_page.transform as RectTransform;
    }
    var host = UiUtil.NewRect("rhui_RuneheimPage", panel);
    Vector2 sz = vanilla != null && vanilla.rect.width > 300 ? vanilla.rect.size : new Vector2(900, 560);
    host.anchorMin = host.anchorMax = host.pivot = new Vector2(0.5f, 0.5f);
    host.sizeDelta = controller ? new Vector2(560, sz.y) : sz;
    if (vanilla != null)
    {
      Vector3 c = vanilla.TransformPoint(vanilla.rect.center);
      host.position = c;
      if (controller) host.anchoredPosition += new Vector2((panel.rect.width + host.sizeDelta.x) / 2f + 12f, 0f);
      else VanillaHider.Hide("Vanilla settings page (Runeheim tab)", () => vanilla);
    }
    emb = host.gameObject.AddComponent<SettingsWindow>();
    emb.controller = controller;
    emb.tabs = th;
    emb.tabAt = th != null ? th.GetActiveTab() : -1;
    // A click on any of the game's tabs makes way for it, the one under ours too, which the game keeps unclickable.
    if (th != null && !controller)
      foreach (var t in th.m_tabs)
        if (t.m_button != null && t.m_button.GetComponent<TabClick>() == null) t.m_button.gameObject.AddComponent<TabClick>();
    using (Appearance.Use(UiPart.Windows)) emb.Build(host, host.sizeDelta, false);
    emb.Rebuild();
  }

  public static void CloseEmbedded()
  {
    VanillaHider.Restore("Vanilla settings page (Runeheim tab)");
    if (emb == null) return;
    RhDropdown.CloseAny();
    var e = emb;
    emb = null;
    Destroy(e.gameObject);
  }

  // On the game's tab buttons: a click there closes our page (the controller tab's own is closed by the tab).
  class TabClick : MonoBehaviour, IPointerClickHandler
  {
    public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left && emb != null && !emb.controller) CloseEmbedded(); }
  }

  // A window that goes with its scene lets go of the input it held.
  void OnDestroy() { if (win == this) InputHold.Set("settings", false); if (emb == this) { emb = null; VanillaHider.Restore("Vanilla settings page (Runeheim tab)"); } }

  void Update()
  {
    bool cap = GetComponentInChildren<KeyCapture>() != null || GetComponentInChildren<PathCapture>() != null;
    // Escape closes the window itself, unless a list, a key capture or a text box is using it.
    // The Appearance window above ours takes the Escape first.
    if (this == win && Input.GetKeyDown(KeyCode.Escape) && !RhDropdown.AnyOpen && !cap && !capturing && !appearanceWas
        && !AppearanceWindow.IsOpen && !fields.Any(f => f.field != null && f.field.isFocused))
      Close();
    appearanceWas = AppearanceWindow.IsOpen;
    // A key that was just set may clash anew: the hotkeys page is drawn again once the capture ends.
    if (capturing && !cap && page == Hotkeys && !RhDropdown.AnyOpen) Rebuild();
    capturing = cap;
    // Another of the game's tabs chosen: our page makes way (the controller tab's own is closed by the tab).
    if (this == emb && !controller && tabs != null && tabs.GetActiveTab() != tabAt) { CloseEmbedded(); return; }
    // Controls follow values changed elsewhere (another window, the config file, the host).
    foreach (var (model, entry, num) in sliders)
    {
      if (model != null && !Input.GetMouseButton(0) && Mathf.Abs(model.value - entry.Value) > 0.0001f) model.SetValueWithoutNotify(entry.Value);
      string v = entry.Value.ToString("0.##");
      if (num != null && num.text != v) num.text = v;
    }
    foreach (var (field, entry) in fields)
      if (field != null && !field.isFocused && field.text != entry.Value) field.SetTextWithoutNotify(entry.Value);
  }

  // ---------------------------------------------------------------- building

  void Build(RectTransform host, Vector2 sz, bool own)
  {
    size = sz;
    float W = sz.x, H = sz.y;
    if (own)
    {
      var dim = UiUtil.NewImage("Dim", host, new Color(0f, 0f, 0f, 0.35f));
      UiUtil.Stretch(dim.rectTransform);
      dim.raycastTarget = true;
      frame = UiUtil.NewRect("Window", host);
      frame.pivot = frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
      frame.sizeDelta = sz;
      frame.anchoredPosition = new Vector2(0, 20f);
      Pad.Add(host, () => IsOpen, Close);
      Pad.HintsBox(host, () => frame);
      // The bumpers step through the pages.
      Pad.SubTabs(host, d =>
      {
        if (pageNames.Count == 0) return;
        page = pageNames[((pageNames.IndexOf(page) + d) % pageNames.Count + pageNames.Count) % pageNames.Count];
        Rebuild();
      }, "Pages");
    }
    else
    {
      frame = UiUtil.NewRect("Window", host);
      UiUtil.Stretch(frame);
    }
    WindowB.Build(frame, sz);
    var header = HeaderLine.Create(frame, W - P * 2f, 12, W - P * 2f - 200f, 30);
    var hr = (RectTransform)header.transform;
    hr.pivot = hr.anchorMax = hr.anchorMin = new Vector2(0.5f, 1f);
    hr.anchoredPosition = new Vector2(0, -16);
    header.Set("Runeheim", "Settings");
    if (own) At((RectTransform)PlateButton.Create(frame, "Close", new Vector2(80, 26), Close, 12).transform, W - P - 80, 12, 80, 26);

    // Left: the pages, scrolling.
    float bodyY = 56, bodyH = H - bodyY - FootH - 8;
    var left = UiUtil.NewRect("Pages", frame);
    At(left, P, bodyY, LeftW, bodyH);
    var lbg = left.gameObject.AddComponent<Image>();
    lbg.sprite = ShapeArt.RoundRect(LeftW, bodyH, 8, new Color(0.024f, 0.024f, 0.028f, 0.5f), new Color(0.024f, 0.024f, 0.028f, 0.5f));
    lbg.raycastTarget = true;
    pages = Scroller(left, out _);

    // Right: the chosen page's rows.
    float rx = P + LeftW + 16, rw = W - rx - P;
    pageTitle = Label(frame, "", rx, bodyY, rw, 17, UiStyle.Hover, true);
    ThemeSwap.AddLook(pageTitle.gameObject, _ => pageTitle.color = UiStyle.Hover);
    var right = UiUtil.NewRect("Rows", frame);
    At(right, rx, bodyY + 30, rw, bodyH - 30);
    var rbg = right.gameObject.AddComponent<Image>();
    rbg.color = Color.clear;
    rbg.raycastTarget = true;
    rowsContent = Scroller(right, out rowsScroll);

    // Footer: the other two windows.
    float fy = H - FootH + 6;
    var look = PlateButton.Create(frame, "Appearance...", new Vector2(170, 30), () => { AppearanceWindow.Open(); }, 12);
    look.Tip = "Appearance";
    look.TipBody = "Looks, colours and animations of every part of the interface.";
    At((RectTransform)look.transform, rx, fy, 170, 30);
    var lay = PlateButton.Create(frame, "Edit layout", new Vector2(150, 30), () =>
    {
      bool embedded = this == emb;
      Close();
      CloseEmbedded();
      // From the game's Settings: those and the pause menu under them close too, so the boxes show at once.
      if (embedded && Settings.instance != null) Settings.instance.OnBack();
      if (embedded && Menu.IsVisible() && Menu.instance != null) Menu.instance.Hide();
      LayoutEditor.Toggle();
    }, 12);
    lay.Tip = "Edit layout";
    lay.TipBody = "Move and size the HUD pieces and windows. Escape or the settings key ends it.";
    At((RectTransform)lay.transform, rx + 180, fy, 150, 30);

    overlay = UiUtil.NewRect("Overlay", frame);
    UiUtil.Stretch(overlay);
  }

  static RectTransform Scroller(RectTransform view, out ScrollRect sr)
  {
    view.gameObject.AddComponent<RectMask2D>();
    sr = view.gameObject.AddComponent<ScrollRect>();
    var content = UiUtil.NewRect("Content", view);
    content.anchorMin = new Vector2(0, 1);
    content.anchorMax = new Vector2(1, 1);
    content.pivot = new Vector2(0.5f, 1);
    content.offsetMin = content.offsetMax = Vector2.zero;
    sr.content = content;
    sr.viewport = view;
    sr.horizontal = false;
    sr.movementType = ScrollRect.MovementType.Clamped;
    sr.scrollSensitivity = 30;
    SmoothScroll.On(sr);
    return content;
  }

  // ---------------------------------------------------------------- the entries

  // The sections and their shown entries, in the order they were bound.
  static List<(string page, List<ConfigEntryBase> entries)> Sections()
  {
    var list = new List<(string, List<ConfigEntryBase>)>();
    var cfg = Plugin.Instance != null ? Plugin.Instance.Config : null;
    if (cfg == null) return list;
    foreach (var kv in cfg)
    {
      var e = kv.Value;
      if (!Shown(e)) continue;
      string s = e.Definition.Section;
      string p = s.StartsWith("Element: ") ? Elements : s;
      int i = list.FindIndex(x => x.Item1 == p);
      if (i < 0) { list.Add((p, new List<ConfigEntryBase>())); i = list.Count - 1; }
      list[i].Item2.Add(e);
    }
    return list;
  }

  // The kinds this window edits, less the Internal section and what is marked Browsable = false.
  static bool Shown(ConfigEntryBase e)
  {
    if (e == null || e.Definition.Section == "Internal") return false;
    var t = e.SettingType;
    bool kind = t == typeof(bool) || t.IsEnum || t == typeof(string) || t == typeof(KeyboardShortcut)
      || (t == typeof(float) && e.Description?.AcceptableValues is AcceptableValueRange<float>);
    if (!kind) return false;
    var tags = e.Description?.Tags;
    if (tags != null)
      foreach (var tag in tags)
      {
        if (tag == null) continue;
        var ty = tag.GetType();
        object b = ty.GetField("Browsable")?.GetValue(tag) ?? ty.GetProperty("Browsable")?.GetValue(tag);
        if (b is bool br && !br) return false;
      }
    return true;
  }

  void Rebuild()
  {
    RhDropdown.CloseAny();
    foreach (Transform t in pages) Destroy(t.gameObject);
    foreach (Transform t in rowsContent) Destroy(t.gameObject);
    sliders.Clear();
    fields.Clear();
    var sections = Sections();
    var names = pageNames;
    names.Clear();
    names.AddRange(sections.Select(s => s.page));
    names.Add(Hotkeys);
    if (!names.Contains(page)) page = names[0];

    float ly = 8;
    foreach (string n in names)
    {
      string pn = n;
      var row = UiUtil.NewRect("Page " + n, pages);
      At(row, 6, ly, LeftW - 12, 32);
      var fill = row.gameObject.AddComponent<Image>();
      fill.color = Color.clear;
      fill.sprite = ShapeArt.RoundRect(LeftW - 12, 32, 6, Color.white, Color.white);
      fill.raycastTarget = true;
      var t = UiUtil.NewText("Name", row, 14, UiStyle.Rest, TextAnchor.MiddleLeft, Vector2.zero, false);
      t.raycastTarget = false;
      t.textWrappingMode = TextWrappingModes.NoWrap;
      t.overflowMode = TextOverflowModes.Ellipsis;
      t.text = n;
      t.rectTransform.anchorMin = Vector2.zero;
      t.rectTransform.anchorMax = Vector2.one;
      t.rectTransform.offsetMin = new Vector2(12, 0);
      t.rectTransform.offsetMax = new Vector2(-6, 0);
      var click = row.gameObject.AddComponent<ClickRow>();
      click.On = () => { page = pn; Rebuild(); };
      click.Selected = () => page == pn;
      click.Label = t;
      click.Back = fill;
      ly += 34;
    }
    pages.sizeDelta = new Vector2(0, ly + 8);

    pageTitle.text = page;
    float y = 0;
    if (page == Hotkeys) y = HotkeyRows(y);
    else
    {
      string group = null;
      foreach (var e in sections.First(s => s.page == page).entries)
      {
        // The elements' page has a heading per element.
        if (page == Elements && group != e.Definition.Section) { group = e.Definition.Section; y = Heading(group.Substring(9), y); }
        y = Row(e, y);
      }
    }
    rowsContent.sizeDelta = new Vector2(0, y + 12);
    rowsScroll.verticalNormalizedPosition = 1f;
  }

  float Width => rowsContent.rect.width > 10 ? rowsContent.rect.width : size.x - P * 2 - LeftW - 16;

  float Heading(string text, float y)
  {
    var h = UiUtil.NewText("Group", rowsContent, 12, ShapeArt.GoldBottom, TextAnchor.MiddleLeft, default, true);
    h.raycastTarget = false;
    h.characterSpacing = 8;
    h.text = text.ToUpperInvariant();
    At(h.rectTransform, 2, y + 6, 400, 20);
    var rule = UiUtil.NewImage("Rule", rowsContent, Color.white);
    rule.raycastTarget = false;
    rule.sprite = ShapeArt.HRule(Width, 1f);
    At(rule.rectTransform, 0, y + 29, Width, 1f);
    return y + 38;
  }

  // A row: the entry's name and description on the left, its control on the right, a line below.
  RectTransform RowBase(string title, string desc, float y, out float w)
  {
    w = Width;
    var row = UiUtil.NewRect("Row " + title, rowsContent);
    At(row, 0, y, w, RowH);
    var t = UiUtil.NewText("Title", row, 15, UiStyle.Rest, TextAnchor.MiddleLeft, default, false);
    t.raycastTarget = false;
    t.textWrappingMode = TextWrappingModes.NoWrap;
    t.overflowMode = TextOverflowModes.Ellipsis;
    t.text = title;
    At(t.rectTransform, 4, 5, w - CtrlW - 24, 22);
    var d = UiUtil.NewText("Desc", row, 12, UiStyle.Muted, TextAnchor.UpperLeft, default, false);
    d.raycastTarget = false;
    d.textWrappingMode = TextWrappingModes.Normal;
    d.overflowMode = TextOverflowModes.Ellipsis;
    d.text = desc ?? "";
    At(d.rectTransform, 4, 27, w - CtrlW - 24, 26);
    var div = UiUtil.NewImage("Line", row, new Color(1, 1, 1, 0.05f));
    div.raycastTarget = false;
    At(div.rectTransform, 0, RowH - 1, w, 1);
    return row;
  }

  float Row(ConfigEntryBase e, float y)
  {
    var row = RowBase(e.Definition.Key, e.Description?.Description, y, out float w);
    float x = w - CtrlW - 4;
    var t = e.SettingType;
    if (e is ConfigEntry<bool> b)
    {
      var kt = KitToggle.Create(row, "", b);
      kt.name = "Toggle";
      At((RectTransform)kt.transform, w - 64, 14, 60, 26);
    }
    else if (t.IsEnum)
    {
      var names = Enum.GetNames(t);
      At((RectTransform)RhDropdown.Create(row, new Vector2(CtrlW, 30), () => names,
        () => Mathf.Max(0, Array.IndexOf(names, e.BoxedValue.ToString())),
        i => e.BoxedValue = Enum.Parse(t, names[i]), overlay).transform, x, 12, CtrlW, 30);
    }
    else if (e is ConfigEntry<float> f && f.Description.AcceptableValues is AcceptableValueRange<float> range)
      FloatControl(row, f, range, x);
    else if (e is ConfigEntry<KeyboardShortcut> k)
      KeyButton(row, k, x);
    else if (e is ConfigEntry<string> s)
    {
      if (EldenheimKeys.IsKeyEntry(s)) PathButton(row, s, x);
      else
      {
        var field = CraftPanel.SearchBox(row, 0, 0, CtrlW, 28);
        At((RectTransform)field.transform, x, 13, CtrlW, 28);
        field.SetTextWithoutNotify(s.Value);
        field.onEndEdit.AddListener(v => s.Value = v ?? "");
        fields.Add((field, s));
      }
    }
    return y + RowH;
  }

  // A float in its range: the mod's slider over a plain model the entry reads and writes.
  void FloatControl(RectTransform row, ConfigEntry<float> f, AcceptableValueRange<float> range, float x)
  {
    // No pictures: only its value and range, which the visible slider mirrors.
    var holder = UiUtil.NewRect("Model", row);
    holder.sizeDelta = Vector2.zero;
    var model = holder.gameObject.AddComponent<Slider>();
    model.minValue = range.MinValue;
    model.maxValue = range.MaxValue;
    model.SetValueWithoutNotify(f.Value);
    var num = UiUtil.NewText("Value", row, 14, UiStyle.Selected, TextAnchor.MiddleRight, default, true);
    num.raycastTarget = false;
    num.text = f.Value.ToString("0.##");
    model.onValueChanged.AddListener(v => f.Value = Mathf.Round(v * 100f) / 100f);
    var ks = Mirror(row, model);
    At((RectTransform)ks.transform, x, 17, CtrlW - 64, 20);
    At(num.rectTransform, x + CtrlW - 60, 15, 60, 24);
    sliders.Add((model, f, num));
  }

  // The mod's slider over a model; its own slider takes the model's range and value before the first
  // sync, so no clamp on the way writes a value nobody chose.
  internal static KitSlider Mirror(RectTransform parent, Slider model)
  {
    var ks = KitSlider.Create(parent, () => model);
    var own = ks.GetComponent<Slider>();
    own.maxValue = model.maxValue;
    own.SetValueWithoutNotify(model.value);
    own.minValue = model.minValue;
    own.wholeNumbers = model.wholeNumbers;
    return ks;
  }

  void KeyButton(RectTransform row, ConfigEntry<KeyboardShortcut> k, float x)
  {
    PlateButton b = null;
    b = PlateButton.Create(row, k.Value.ToString(), new Vector2(CtrlW, 30), () => KeyCapture.Begin(b, k), 13);
    b.Tip = "Set the key";
    b.TipBody = "Click, then press the key (with Ctrl, Shift or Alt if you like). Escape leaves it, Backspace clears it.";
    At((RectTransform)b.transform, x, 12, CtrlW, 30);
  }

  void PathButton(RectTransform row, ConfigEntry<string> s, float x)
  {
    PlateButton b = null;
    b = PlateButton.Create(row, EldenheimKeys.Display(s.Value), new Vector2(CtrlW, 30), () => PathCapture.Begin(b, s), 13);
    b.Tip = "Set the key";
    b.TipBody = "Click, then press the key or mouse button. Escape leaves it, Backspace puts back the default.";
    At((RectTransform)b.transform, x, 12, CtrlW, 30);
  }

  // Every mod's keys, by mod: the key (set here where it is stored in a config), and what it clashes with.
  float HotkeyRows(float y)
  {
    List<HotkeyList.Key> keys;
    try { keys = HotkeyList.Collect(); }
    catch (Exception e) { Plugin.Log.LogWarning("Hotkeys: " + e.Message); keys = new List<HotkeyList.Key>(); }
    foreach (var g in keys.GroupBy(k => k.Mod))
    {
      y = Heading(g.Key, y);
      foreach (var k in g)
      {
        string note = k.Inactive != null ? k.Inactive
          : k.Clashes.Count > 0 ? "<color=#e06a50>Clashes with " + string.Join(", ", k.Clashes) + "</color>"
          : k.Shared.Count > 0 ? "Held together with " + string.Join(", ", k.Shared)
          : k.Section;
        var row = RowBase(k.Name, note, y, out float w);
        float x = w - CtrlW - 4;
        if (k.Entry is ConfigEntry<KeyboardShortcut> ks) KeyButton(row, ks, x);
        else if (k.Entry is ConfigEntry<string> s && EldenheimKeys.IsKeyEntry(s)) PathButton(row, s, x);
        else
        {
          var l = Label(row, k.Display, x, 15, CtrlW, 14, UiStyle.Muted);
          l.alignment = TextAlignmentOptions.MidlineRight;
        }
        y += RowH;
      }
    }
    return y;
  }
}
