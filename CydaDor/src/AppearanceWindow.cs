using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

// The appearance window: every look setting of the mod in one place.
//
// The list of parts is on the left. The chosen part's settings are on the right, by tab. The left
// list does not scroll; the right one does.
//
// Every option has the same frame: its name and a line about it on the left, the control on the
// right, a small arrow that resets just that one once it has changed, and a line below it.
public class AppearanceWindow : MonoBehaviour
{
  static AppearanceWindow instance;
  public static bool IsOpen => instance != null && instance.gameObject.activeSelf;

  // -- layout --
  const float W = 1120, H = 720, P = 24;
  const float LeftW = 240;
  const float TopY = 58;   // preset + the show filter
  const float BodyY = 104; // categories + the rows of the chosen one
  const float FootH = 52;  // reset + copy-from
  const float CtrlW = 250; // every control on the right

  RectTransform host, frame, overlay;
  RectTransform rowsContent, catList;
  ScrollRect rowsScroll;
  TMP_Text pageTitle, pageBlurb, empty;
  TMP_InputField search, presetName;
  RectTransform saveRow;
  string query = "";

  UiPart part = UiPart.Global;
  Appearance.Tab tab = Appearance.Tab.Theme;
  bool changedOnly;
  readonly List<PlateButton> tabButtons = new();
  PlateButton formatsTab, resetCatButton;

  // --- open / close ---------------------------------------------------------

  // int, not bool: a bool cannot be both "built" and "never built", and 0 is a real version.
  int builtVersion = -1;
  int builtFormats = -1;
  bool FormatsHere => PovTheme.Active && part == UiPart.Global;

  // --- the dropdowns --------------------------------------------------------

  const string PresetHead = "Presets...", PresetDefault = "Default look (reset all)", PresetSave = "Save current as...", DeleteMark = "Delete: ";

  // cached: the dropdown asks for this the moment it opens, so a fresh array every time would
  // make it close and reopen whenever the list changes under it.
  string[] presetChoices = new string[0];

  public static void Open()
  {
    // Opening an already open window does nothing, not even a rebuild.
    if (IsOpen) return;
    var gui = GUIManager.CustomGUIFront;
    // Without the front GUI canvas, no window is made.
    if (gui == null) return;

    if (instance == null)
    {
      var go = new GameObject("CydaDor_Appearance", typeof(RectTransform));
      var r = (RectTransform)go.transform;
      r.SetParent(gui.transform, false);
      UiRoot.FitToGuiScale(r);
      instance = go.AddComponent<AppearanceWindow>();
      // The window's own pieces are drawn in the Windows part's look. The scope ends with the
      // using block.
      using (Appearance.Use(UiPart.Windows))
        instance.Build(r);
    }

    // Order matters: show first, then move to the end so the window draws above the other GUI
    // children, then rebuild so changes made while it was closed appear.
    instance.gameObject.SetActive(true);
    instance.transform.SetAsLastSibling();
    instance.Rebuild();
    InputHold.Set("appearance", true);
  }

  public static void Close()
  {
    if (!IsOpen) return;
    // A list left open would keep RhDropdown.AnyOpen true, which blocks Escape and the rebuilds in
    // Update.
    RhDropdown.CloseAny();
    instance.gameObject.SetActive(false);
    InputHold.Set("appearance", false);
  }

  public static void Toggle()
  {
    if (IsOpen) Close();
    else Open();
  }

  void Update()
  {
    // Escape only closes when: nothing is asking to use Escape for something else.
    if (Input.GetKeyDown(KeyCode.Escape) && !RhDropdown.AnyOpen)
    {
      // With the search box focused, Escape first leaves the box, and a second press closes the
      // window.
      if (search != null && search.isFocused) search.DeactivateInputField();
      else Close();
    }

    // Any change to an option or a format rebuilds the page, unless a dropdown is open.
    if (builtVersion != Appearance.Version || builtFormats != HudFormats.Version)
    {
      // A rebuild closes every dropdown and destroys the rows under an open list. The versions
      // stay unequal, so the rebuild happens on the first frame after the dropdown closes.
      if (!RhDropdown.AnyOpen)
        Rebuild();
    }
  }

  // --- building the body ----------------------------------------------------

  void Build(RectTransform h)
  {
    host = h;

    var dim = UiUtil.NewImage("Dim", host, new Color(0f, 0f, 0f, 0.35f));
    UiUtil.Stretch(dim.rectTransform);
    // Takes clicks so they do not reach the game behind the window.
    dim.raycastTarget = true;

    frame = UiUtil.NewRect("Window", host);
    frame.pivot = frame.anchorMin = frame.anchorMax = new(0.5f, 0.5f);
    frame.sizeDelta = new(W, H);
    frame.anchoredPosition = new(0, 30f);
    WindowB.Build(frame, new(W, H));
    Pad.Add(host, () => IsOpen, Close);
    Pad.HintsBox(host, () => frame);
    Pad.HintsAbove(host);
    // The bumpers step through the tabs, skipping Formats where it is not offered.
    Pad.SubTabs(host, d =>
    {
      var on = Array.FindAll(((Appearance.Tab[])Enum.GetValues(typeof(Appearance.Tab))),
        t => t != Appearance.Tab.Formats || FormatsHere);
      // The adding of on.Length keeps the index from going negative when stepping back. For
      // example, with four tabs offered, stepping back from index 0 gives (0 - 1 + 4) % 4 = 3, the
      // last tab.
      tab = on[(Array.IndexOf(on, tab) + d + on.Length) % on.Length];
      // Search spans every category and tab, so changing tab leaves it.
      if (query.Length > 0) { query = ""; search.SetTextWithoutNotify(""); }
      Rebuild();
    }, "Theme / Colors / Animation / Effects");

    // Title
    var header = HeaderLine.Create(frame, W - P * 2f, 12, 872, 30);
    var headerRect = (RectTransform)header.transform;
    headerRect.pivot = headerRect.anchorMax = headerRect.anchorMin = new(0.5f, 1f);
    headerRect.anchoredPosition = new(0, -16);
    header.Set("Appearance");
    At((RectTransform)PlateButton.Create(frame, "Close", new(80, 26), Close, 12).transform, W - P - 80, 12, 80, 26);

    // What you are editing (the current preset) and where this sits under the others.
    Label(frame, "Preset", P, 62, 60, 13, UiStyle.Muted);
    // The selected index is always 0, so the dropdown keeps showing "Presets..." and every pick
    // acts as a command.
    At((RectTransform)RhDropdown.Create(frame, new(220, 28), PresetChoices, () => 0, PresetPicked).transform,
      86, TopY, 220, 28);

    // The save box sits where "Preset / Show" sit and takes over the row instead of covering the
    // rule underneath it on one side and the category list on the other.
    saveRow = UiUtil.NewRect("Save row", frame);
    At(saveRow, 316, TopY, 330, 28);
    presetName = CraftPanel.SearchBox(saveRow, 0, 0, 220, 28);
    presetName.placeholder.GetComponent<TextMeshProUGUI>().text = "Preset name...";
    At((RectTransform)PlateButton.Create(saveRow, "Save", new(90, 28), SavePreset, 12).transform, 228, 0, 90, 28);
    saveRow.gameObject.SetActive(false);

    Label(frame, "Show", 626, 62, 50, 13, UiStyle.Muted);
    At((RectTransform)RhDropdown.Create(frame, new(150, 28), () => new[] { "Everything", "Changed only" },
      () => changedOnly ? 1 : 0, i => { changedOnly = i == 1; Rebuild(); }).transform,
      676, TopY, 150, 28);

    search = CraftPanel.SearchBox(frame, 0, 0, CtrlW, 28);
    At((RectTransform)search.transform, W - P - CtrlW, TopY, CtrlW, 28);
    search.placeholder.GetComponent<TextMeshProUGUI>().text = "Search every category...";
    // The text is trimmed, so spaces alone count as no search.
    search.onValueChanged.AddListener(v => { query = (v ?? "").Trim(); Rebuild(); });

    var rule = UiUtil.NewImage("Rule", frame, Color.white);
    rule.raycastTarget = false;
    rule.sprite = ShapeArt.HRule(W - P * 2f, 1f);
    At(rule.rectTransform, P, 92, W - P * 2f, 1f);

    // -- left: the parts --
    var cat = UiUtil.NewRect("Categories", frame);
    At(cat, P, BodyY, LeftW, H - BodyY - FootH - 8);
    var catBg = cat.gameObject.AddComponent<Image>();
    catBg.raycastTarget = false;
    catBg.sprite = ShapeArt.RoundRect(LeftW, H - BodyY - FootH - 8, 8,
      new Color(0.024f, 0.024f, 0.028f, 0.5f), new Color(0.024f, 0.024f, 0.028f, 0.5f));

    // No scroll: nine short labels.
    catList = UiUtil.NewRect("List", cat);
    UiUtil.Stretch(catList);
    float ly = 8;
    foreach (var p in Appearance.Parts)
    {
      var pp = p;
      var row = UiUtil.NewRect("Cat " + p, catList);
      At(row, 6, ly, LeftW - 12, 34);

      var fill = row.gameObject.AddComponent<Image>();
      fill.raycastTarget = true;
      // The fill is clear but still a raycast target, so the whole row takes clicks, not only the
      // text.
      fill.color = Color.clear;
      fill.sprite = ShapeArt.RoundRect(LeftW - 12, 34, 6, Color.white, Color.white);

      var t = UiUtil.NewText("Name", row, 14, UiStyle.Rest, TextAnchor.MiddleLeft, Vector2.zero, false);
      t.raycastTarget = false;
      t.textWrappingMode = TextWrappingModes.NoWrap;
      t.overflowMode = TextOverflowModes.Ellipsis;
      t.text = Appearance.Name(p);
      var tr = t.rectTransform;
      tr.anchorMin = Vector2.zero;
      tr.anchorMax = Vector2.one;
      tr.offsetMin = new(14, 0);
      // The right inset of 24 leaves room for the changed dot at -14.
      tr.offsetMax = new(-24, 0);

      // A dot that shows while the part has a change in it.
      var dotImg = UiUtil.NewImage("Changed", row, UiStyle.Hover);
      dotImg.raycastTarget = false;
      dotImg.sprite = ShapeArt.Disc(8f);
      var dr = dotImg.rectTransform;
      dr.anchorMin = dr.anchorMax = new(1, 0.5f);
      dr.sizeDelta = new(8, 8);
      dr.anchoredPosition = new(-14, 0);

      var btn = row.gameObject.AddComponent<ClickRow>();
      btn.On = () =>
      {
        part = pp;
        search.SetTextWithoutNotify("");
        query = "";
        Rebuild();
      };
      // No part reads as selected while searching, since the results span every part.
      btn.Selected = () => part == pp && query.Length == 0;
      btn.Label = t;
      btn.Back = fill;
      row.gameObject.AddComponent<ChangedDot>().Bind(dotImg, pp);

      ly += 36;
      // For example, Global's row is at 8 and the next one at 8 + 36 + 10 = 54.
      if (p == UiPart.Global) ly += 10; // the mod's colours are not one of the nine parts
    }

    // -- right --
    float rightX = P + LeftW + 18;
    float rightW = W - rightX - P;

    // One button per tab; Formats only shows where it is offered.
    float ty = 0;
    foreach (Appearance.Tab tb in Enum.GetValues(typeof(Appearance.Tab)))
    {
      var t = tb;
      var b = PlateButton.Create(frame, tb == Appearance.Tab.Colours ? "Colors" : tb.ToString(),
        new(120, 30), () =>
        {
          tab = t;
          if (query.Length > 0) { query = ""; search.SetTextWithoutNotify(""); }
          Rebuild();
        }, 13);
      // The current tab reads 1 and the others -1. No tab reads as current while searching.
      b.Progress = () => tab == t && query.Length == 0 ? 1f : -1f;
      At((RectTransform)b.transform, rightX + ty, BodyY, 120, 30);
      tabButtons.Add(b);
      if (tb == Appearance.Tab.Formats) formatsTab = b;
      ty += 126;
    }

    pageTitle = Label(frame, "", rightX, BodyY + 42, rightW, 18, UiStyle.Hover, true);
    pageBlurb = Label(frame, "", rightX, BodyY + 66, rightW, 13, UiStyle.Muted);

    var right = UiUtil.NewRect("Rows", frame);
    At(right, rightX, BodyY + 96, rightW, H - BodyY - 96 - FootH - 8);
    var rightBg = right.gameObject.AddComponent<Image>();
    rightBg.color = Color.clear;
    // A clear background that still takes raycasts lets the wheel and drags scroll over the gaps
    // between rows.
    rightBg.raycastTarget = true;

    right.gameObject.AddComponent<RectMask2D>();
    rowsScroll = right.gameObject.AddComponent<ScrollRect>();

    rowsContent = UiUtil.NewRect("Content", right);
    // The content is pinned to the top and spans the viewport's width. Its height is set by
    // Rebuild.
    rowsContent.anchorMin = new(0, 1);
    rowsContent.anchorMax = new(1, 1);
    rowsContent.pivot = new(0.5f, 1);
    rowsContent.offsetMin = rowsContent.offsetMax = Vector2.zero;

    rowsScroll.content = rowsContent;
    rowsScroll.viewport = right;
    rowsScroll.horizontal = false;
    rowsScroll.movementType = ScrollRect.MovementType.Clamped;
    rowsScroll.scrollSensitivity = 30;
    SmoothScroll.On(rowsScroll);

    empty = Label(frame, "", rightX, BodyY + 110, rightW, 14, UiStyle.Muted);

    // -- footer: reset and copy --
    float fy = H - FootH + 6;
    resetCatButton = PlateButton.Create(frame, "Reset this category", new(180, 30), () =>
    {
      // On the Formats page this resets the HUD formats instead of the category.
      if (tab == Appearance.Tab.Formats && query.Length == 0) HudFormats.ResetAll();
      else Appearance.ResetPart(part);
      Rebuild();
    }, 12);
    resetCatButton.Tip = "Reset this category";
    resetCatButton.TipBody = "Every option of the category on the left back to its default.";
    At((RectTransform)resetCatButton.transform, rightX, fy, 180, 30);
    Label(frame, "Copy this category to", rightX + 196, fy + 5, 170, 13, UiStyle.Muted);
    At((RectTransform)RhDropdown.Create(frame, new(230, 30), CopyChoices, () => 0, CopyPicked).transform,
      rightX + 366, fy, 230, 30);
    var resetAll = PlateButton.Create(frame, "Reset everything", new(170, 30), () =>
    {
      Appearance.ResetAll();
      Rebuild();
    }, 12);
    resetAll.Tip = "Reset everything";
    resetAll.TipBody = "Every category back to the theme's own look.";
    At((RectTransform)resetAll.transform, W - P - 170, fy, 170, 30);

    // The overlay is created last so it is the frame's last child and draws above everything in
    // it. Dropdowns made later, in the rows, are handed it directly.
    overlay = UiUtil.NewRect("Overlay", frame);
    UiUtil.Stretch(overlay);
    // The true also reaches dropdowns under inactive objects.
    foreach (var d in frame.GetComponentsInChildren<RhDropdown>(true)) d.Overlay = overlay;
  }

  // -- the right-hand content for the chosen part ----------------------------

  string[] copyChoices;

  void Rebuild()
  {
    // The versions are recorded before anything is built, so a change made during this rebuild
    // still leaves them unequal and brings another rebuild.
    builtVersion = Appearance.Version;
    builtFormats = HudFormats.Version;
    RhDropdown.CloseAny();
    // Destroy waits until the end of the frame, so the old rows still exist while this loop walks
    // them. The new rows are added after it.
    foreach (Transform t in rowsContent) Destroy(t.gameObject);

    // Formats is not offered for this part: fall back to Theme.
    if (tab == Appearance.Tab.Formats && !FormatsHere) tab = Appearance.Tab.Theme;
    if (formatsTab != null) formatsTab.gameObject.SetActive(FormatsHere);

    // Formats apply to the whole HUD rather than to one category, so the reset button says so there.
    bool formatsPage = tab == Appearance.Tab.Formats && query.Length == 0;
    // Only the tooltip's body changes here. The button's label stays the same.
    if (resetCatButton != null)
      resetCatButton.TipBody = formatsPage
        ? "Every HUD format back to its default."
        : "Every option of the category on the left back to its default.";

    using (Appearance.Use(UiPart.Windows))
    {
      bool searching = query.Length > 0;
      pageTitle.text = searching ? "Search: " + query : formatsPage ? "HUD formats" : Appearance.Name(part);
      pageBlurb.text = searching ? "Matching options in every category."
        : formatsPage ? "How the HUD writes its numbers, timers and the minimap's clock. One setting for the whole HUD."
        : Appearance.Blurb(part);

      float y = 0;
      string group = null;
      int shown = 0;

      // Theme is shown by itself at the top of Global's Theme tab.
      if (!searching && part == UiPart.Global && tab == Appearance.Tab.Theme && !changedOnly)
      {
        group = "Theme";
        y = Heading("Theme", y);
        y = ThemeRow(y);
        shown++;
      }

      foreach (var (p, o) in Shown(searching))
      {
        string g = o.Group;
        // Outside a search, a heading is written each time the option group changes. In a search,
        // Shown yields one part's options together, so there is one heading per part.
        if (!searching && g != group) { group = g; y = Heading(group, y); }
        if (searching && group != Appearance.Name(p))
        {
          group = Appearance.Name(p);
          y = Heading(group, y);
        }
        y = Row(p, o, y);
        shown++;
      }
      // The HUD formats are only listed while PovTheme is active, on the Formats page or in a search.
      if (PovTheme.Active && (formatsPage || searching))
      {
        string q = query.ToLowerInvariant();
        foreach (var f in FormatList())
        {
          if (changedOnly && !HudFormats.IsChanged(f.Entry)) continue;
          // Adding " hud formats" to the text lets a search for "hud" or "formats" list every
          // format row.
          if (searching && !(f.Title + " " + f.Desc + " " + f.Group + " hud formats").ToLowerInvariant().Contains(q)) continue;
          string g = searching ? "HUD formats" : f.Group;
          if (g != group) { group = g; y = Heading(g, y); }
          y = f.Make(y);
          shown++;
        }
      }
      // Content height is the last y plus 12. For example, one heading and two rows give 38 + 112
      // + 12 = 162.
      rowsContent.sizeDelta = new(0, y + 12);
      rowsScroll.verticalNormalizedPosition = 1f;
      empty.text = shown > 0 ? "" : (changedOnly ? "Nothing changed here: every option is at its default."
        : "Nothing matches.");
    }
  }

  IEnumerable<(UiPart, Appearance.Option)> Shown(bool searching)
  {
    // A search ignores the chosen part and tab. It matches the title, description, group, tab name
    // and part name, so typing a part's name lists all of its options.
    if (searching)
    {
      string q = query.ToLowerInvariant();
      foreach (var p in Appearance.Parts)
        foreach (var o in Appearance.Options)
        {
          if (!o.Offered(p)) continue;
          if (changedOnly && !Appearance.IsChanged(p, o.Key)) continue;
          // The per-category Look is not offered for Global, nor while PovBridge is present.
          if (o.Key == "Look" && (p == UiPart.Global || PovBridge.Present)) continue;
          if ((o.Title + " " + o.Desc + " " + o.Group + " " + o.Tab + " " + Appearance.Name(p))
            .ToLowerInvariant().Contains(q)) yield return (p, o);
        }
      yield break;
    }
    foreach (var o in Appearance.Options)
    {
      if (o.Tab != tab || !o.Offered(part)) continue;
      if (changedOnly && !Appearance.IsChanged(part, o.Key)) continue;
      if (o.Key == "Look" && (part == UiPart.Global || PovBridge.Present)) continue;
      yield return (part, o);
    }
  }

  float Heading(string text, float y)
  {
    var h = UiUtil.NewText("Group", rowsContent, 12, ShapeArt.GoldBottom, TextAnchor.MiddleLeft, default, true);
    h.raycastTarget = false;
    h.characterSpacing = 8;
    h.text = text.ToUpperInvariant();
    At(h.rectTransform, 2, y + 6, 400, 20);

    var rule = UiUtil.NewImage("Rule", rowsContent, Color.white);
    rule.raycastTarget = false;
    // The content's width, or 760 before it has been laid out.
    float rw = rowsContent.rect.width > 10 ? rowsContent.rect.width : 760;
    rule.sprite = ShapeArt.HRule(rw, 1f);
    At(rule.rectTransform, 0, y + 29, rw, 1f);
    // The heading sits at y + 6 and is 20 tall, with the rule at y + 29. The next item starts 38
    // below.
    return y + 38;
  }

  // One row. Every option, of every kind, comes through here, so every one of them gets the
  // arrow that backs that single value out and the rule below it.
  float Row(UiPart p, Appearance.Option o, float y)
  {
    float w = rowsContent.rect.width > 10 ? rowsContent.rect.width : 760;
    var row = UiUtil.NewRect("Row " + o.Key, rowsContent);
    At(row, 0, y, w, 56);

    var t = UiUtil.NewText("Title", row, 15, UiStyle.Rest, TextAnchor.MiddleLeft, default, false);
    t.raycastTarget = false;
    t.textWrappingMode = TextWrappingModes.NoWrap;
    t.overflowMode = TextOverflowModes.Ellipsis;
    t.text = o.Title;
    // Widths leave room for the control at w - CtrlW - 4 and the reset arrow at w - CtrlW - 38.
    // For example, with w = 814 the title is 504 wide, the arrow sits at 526 and the control at
    // 560.
    At(t.rectTransform, 4, 6, w - CtrlW - 60, 22);

    var d = UiUtil.NewText("Desc", row, 12, UiStyle.Muted, TextAnchor.UpperLeft, default, false);
    d.raycastTarget = false;
    d.textWrappingMode = TextWrappingModes.Normal;
    d.overflowMode = TextOverflowModes.Ellipsis;
    d.text = o.Desc;
    At(d.rectTransform, 4, 28, w - CtrlW - 60, 26);

    var entry = Appearance.Entry(p, o.Key);

    if (o.Percent) PercentControl(row, w, p, o, entry);
    else
    {
      var names = Appearance.ChoicesFor(o, p);
      At((RectTransform)RhDropdown.Create(row, new(CtrlW, 30), () => names,
          // Mathf.Max(0, ...): a saved value that is no longer in the list shows the first choice.
          () => Mathf.Max(0, Array.IndexOf(names, entry.Value)),
          i => entry.Value = names[i], overlay,
          i => Swatch(o, p, names, i)).transform,
        w - CtrlW - 4, 13, CtrlW, 30);
    }

    // The arrow that resets just this option, once it has changed.
    if (Appearance.IsChanged(p, o.Key))
    {
      var reset = PlateButton.Create(row, null, new(26, 26), () => Appearance.Reset(p, o.Key), 0,
          ShapeArt.ResetArrow(14), new(14, 14));
      reset.Tip = "Reset";
      reset.TipBody = "Back to " + Appearance.DefaultFor(o, p) + ".";
      At((RectTransform)reset.transform, w - CtrlW - 38, 15, 26, 26);
    }

    var div = UiUtil.NewImage("Line", row, new(1, 1, 1, 0.05f));
    div.raycastTarget = false;
    At(div.rectTransform, 0, 55, w, 1);
    y += 56;

    // "Custom..." adds a row below with a hex box for the colour.
    if (entry.Value == "Custom...")
    {
      var hex = Appearance.HexEntry(p, o.Key);
      // An option without a hex setting gets no custom row.
      if (hex != null)
      {
        var hr = UiUtil.NewRect("Custom " + o.Key, rowsContent);
        At(hr, 0, y, w, 40);
        var hl = UiUtil.NewText("Title", hr, 13, UiStyle.Muted, TextAnchor.MiddleLeft, default, false);
        hl.raycastTarget = false;
        hl.text = "Custom " + o.Title.ToLowerInvariant() + " (#rrggbb)";
        At(hl.rectTransform, 24, 8, w - CtrlW - 80, 24);
        var field = CraftPanel.SearchBox(hr, 0, 0, 210, 28);
        At((RectTransform)field.transform, w - CtrlW - 4, 6, 210, 28);
        field.SetTextWithoutNotify(hex.Value);
        field.onEndEdit.AddListener(v =>
        {
          // A missing '#' is added, so "ff8800" becomes "#ff8800". Unity's parser also takes the
          // short and the alpha forms. Anything it rejects puts the stored value back in the box.
          v = (v ?? "").Trim();
          if (!v.StartsWith("#")) v = "#" + v;
          if (ColorUtility.TryParseHtmlString(v, out _)) hex.Value = v;
          else field.SetTextWithoutNotify(hex.Value);
        });
        // A stored hex that does not parse shows as a white swatch.
        var sw = UiUtil.NewImage("Swatch", hr, ColorUtility.TryParseHtmlString(hex.Value, out var c) ? c : Color.white);
        sw.raycastTarget = false;
        sw.sprite = ShapeArt.Disc(22);
        At(sw.rectTransform, w - 34, 9, 22, 22);
        y += 44;
      }
    }
    return y;
  }

  // A 0-100 option, shown as a slider with the number at the end of it.
  void PercentControl(RectTransform row, float w, UiPart p, Appearance.Option o, ConfigEntry<string> entry)
  {
    bool following = p != UiPart.Global && entry.Value == "Same as global";

    var num = UiUtil.NewText("Value", row, 14, UiStyle.Selected, TextAnchor.MiddleRight, default, true);
    num.raycastTarget = false;
    num.textWrappingMode = TextWrappingModes.NoWrap;
    num.text = PctText(PctOf(), following);
    At(num.rectTransform, w - 4 - 74, 16, 74, 24);

    var slider = NewSlider(row, w - CtrlW - 4, 18, 170, 0, 100, PctOf(),
      following ? UiStyle.Muted : UiStyle.Selected, out var fill);

    // The number follows the drag at once; the value itself is written after a short delay.
    float applyAt = -1f;
    int pending = -1;

    float PctOf()
    {
      var raw = Appearance.Value(p, o.Key);
      // A value that does not parse as an invariant-culture float shows the option's DefaultPct. A
      // parsed one is clamped, so "150" shows as 100.
      return raw != null && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
        ? Mathf.Clamp(v, 0f, 100f) : o.DefaultPct;
    }
    slider.onValueChanged.AddListener(v =>
    {
      // The "Global · " mark is dropped as soon as the slider moves.
      num.text = PctText(v, false);
      // Once moved, the value is the part's own rather than the global one.
      fill.color = UiStyle.Selected;
      // This debounces the drag. The first change schedules one write 0.05 s later, and further
      // changes inside that window only replace pending, so a drag writes at most about once per
      // 50 ms. Unscaled time keeps it working while the game's time scale is 0.
      pending = Mathf.RoundToInt(v);
      if (applyAt < 0f)
      {
        applyAt = Time.unscaledTime + 0.05f;
        StartCoroutine(Apply());
      }
    });
    IEnumerator Apply()
    {
      while (Time.unscaledTime < applyAt) yield return null;
      applyAt = -1f;
      if (pending >= 0)
      {
        entry.Value = pending.ToString(CultureInfo.InvariantCulture);
        // Stamp the version after our own write, so that Update does not rebuild the page and
        // destroy this slider while it is still being dragged.
        builtVersion = Appearance.Version;
      }
    }
  }

  // The number beside a percent slider, marked when it follows the global value.
  internal static string PctText(float v, bool following)
  {
    // For example, PctText(43, true) gives "Global · 43%".
    return (following ? "Global · " : "") + Mathf.RoundToInt(v).ToString() + "%";
  }

  // One HUD format row: where it is listed, what it says, its setting, and how to build it.
  struct Fmt
  {
    public string Group, Title, Desc;
    public ConfigEntryBase Entry;
    // Builds this one row and returns the y below it, so the two kinds (an enum, a number) share
    // one way of walking the list for every page.
    public System.Func<float, float> Make;
  }

  // The reset arrow for a format row.
  void ResetArrow(RectTransform row, float w, string back, System.Action reset)
  {
    var b = PlateButton.Create(row, null, new(26, 26), reset, 0, ShapeArt.ResetArrow(14), new(14, 14));
    b.Tip = "Reset";
    b.TipBody = "Back to " + back + ".";
    At((RectTransform)b.transform, w - CtrlW - 38, 15, 26, 26);
  }

  // A row with a title, a line about it and the rule below; the control is added by the caller.
  RectTransform PlainRow(string name, string title, string desc, float y, out float w)
  {
    w = rowsContent.rect.width > 10 ? rowsContent.rect.width : 760;
    var row = UiUtil.NewRect("Row " + name, rowsContent);
    At(row, 0, y, w, 56);
    var t = UiUtil.NewText("Title", row, 15, UiStyle.Rest, TextAnchor.MiddleLeft, default, false);
    t.raycastTarget = false;
    t.textWrappingMode = TextWrappingModes.NoWrap;
    t.overflowMode = TextOverflowModes.Ellipsis;
    t.text = title;
    At(t.rectTransform, 4, 6, w - CtrlW - 60, 22);
    var d = UiUtil.NewText("Desc", row, 12, UiStyle.Muted, TextAnchor.UpperLeft, default, false);
    d.raycastTarget = false;
    d.textWrappingMode = TextWrappingModes.Normal;
    d.overflowMode = TextOverflowModes.Ellipsis;
    d.text = desc;
    At(d.rectTransform, 4, 28, w - CtrlW - 60, 26);
    var div = UiUtil.NewImage("Line", row, new(1, 1, 1, 0.05f));
    div.raycastTarget = false;
    At(div.rectTransform, 0, 55, w, 1);
    return row;
  }

  float FormatRow<T>(ConfigEntry<T> e, string title, string desc, System.Func<T, string> name, float y)
    where T : struct, System.Enum
  {
    // The enum's order is the dropdown's order.
    var vals = (T[])Enum.GetValues(typeof(T));
    var names = Array.ConvertAll(vals, v => name(v));
    var row = PlainRow(title, title, desc, y, out float w);
    At((RectTransform)RhDropdown.Create(row, new(CtrlW, 30), () => names,
        () => Mathf.Max(0, Array.IndexOf(vals, e.Value)), i => { if (i >= 0 && i < vals.Length) e.Value = vals[i]; }, overlay).transform,
      w - CtrlW - 4, 13, CtrlW, 30);
    if (HudFormats.IsChanged(e))
      ResetArrow(row, w, name((T)e.DefaultValue), () => e.Value = ((T)e.DefaultValue));
    return y + 56;
  }

  float LongestBarRow(float y)
  {
    var row = PlainRow("Longest bar", "Longest bar", "The longest a vitals bar grows; past it all bars shorten together.", y, out float w);
    var value = UiUtil.NewText("Value", row, 14, UiStyle.Selected, TextAnchor.MiddleRight, default, true);
    value.raycastTarget = false;
    value.textWrappingMode = TextWrappingModes.NoWrap;
    value.text = Mathf.RoundToInt(HudFormats.MaxBar.Value).ToString();
    At(value.rectTransform, w - 4 - 74, 16, 74, 24);
    // The stored value is clamped into 160–340 for the handle only.
    var slider = NewSlider(row, w - CtrlW - 4, 18, 170, 160, 340,
      Mathf.Clamp(HudFormats.MaxBar.Value, 160, 340), UiStyle.Selected, out _);
    // pending is -1 until the first move.
    float applyAt = -1f, pending = -1;
    slider.onValueChanged.AddListener(v =>
    {
      value.text = Mathf.RoundToInt(v).ToString();
      pending = v;
      if (applyAt < 0f) { applyAt = Time.unscaledTime + 0.05f; StartCoroutine(Apply()); }
    });
    IEnumerator Apply()
    {
      while (Time.unscaledTime < applyAt) yield return null;
      applyAt = -1f;
      // Same as for the percent sliders: stamp the formats version after our own write, so that
      // Update does not rebuild the row under a drag in progress.
      if (pending >= 0) { HudFormats.MaxBar.Value = pending; builtFormats = HudFormats.Version; }
    }
    if (HudFormats.IsChanged(HudFormats.MaxBar))
      ResetArrow(row, w, Mathf.RoundToInt((float)HudFormats.MaxBar.DefaultValue).ToString(),
        () => HudFormats.MaxBar.Value = (float)HudFormats.MaxBar.DefaultValue);
    return y + 56;
  }

  static Slider NewSlider(RectTransform row, float x, float y, float width, float min, float max, float start,
    Color fillColor, out Image fill)
  {
    var go = new GameObject("Slider", typeof(RectTransform), typeof(Slider));
    var r = (RectTransform)go.transform;
    r.SetParent(row, false);
    At(r, x, y, width, 20);

    // A translucent track, a fill in the given colour and a round handle.
    var track = UiUtil.NewImage("Track", r, new(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.3f));
    track.raycastTarget = true;
    track.rectTransform.anchorMin = Vector2.zero;
    track.rectTransform.anchorMax = Vector2.one;
    // The 8 px insets leave a 4 px bar inside the 20 px slider.
    track.rectTransform.offsetMin = new(0, 8f);
    track.rectTransform.offsetMax = new(0, -8f);

    var fillArea = UiUtil.NewRect("Fill Area", r);
    fillArea.anchorMin = Vector2.zero;
    fillArea.anchorMax = Vector2.one;
    fillArea.offsetMin = new(6f, 8f);
    fillArea.offsetMax = new(-6f, -8f);
    fill = UiUtil.NewImage("Fill", fillArea, fillColor);
    fill.raycastTarget = false;
    fill.rectTransform.anchorMin = Vector2.zero;
    // The Slider moves the fill's right anchor to the value, so the fill starts empty here.
    fill.rectTransform.anchorMax = new(0, 1);
    fill.rectTransform.sizeDelta = Vector2.zero;

    var handleArea = UiUtil.NewRect("Handle Area", r);
    handleArea.anchorMin = Vector2.zero;
    handleArea.anchorMax = Vector2.one;
    handleArea.offsetMin = new(8f, 0);
    handleArea.offsetMax = new(-8f, 0);
    var handle = UiUtil.NewImage("Handle", handleArea, UiStyle.Hover);
    handle.sprite = Theme.CircleSprite;
    handle.preserveAspect = true;
    // Width 14. The Slider stretches the handle to its full height, and preserveAspect keeps the
    // circle round.
    handle.rectTransform.sizeDelta = new(14, 0);

    var s = go.GetComponent<Slider>();
    s.fillRect = fill.rectTransform;
    s.handleRect = handle.rectTransform;
    s.targetGraphic = handle;
    s.minValue = min;
    s.maxValue = max;
    s.wholeNumbers = true;
    // Sets the start value without notifying, so building a row never fires the listener and
    // schedules a write.
    s.SetValueWithoutNotify(start);
    return s;
  }

  // The theme choice, shown by itself at the top of Global's Theme tab.
  float ThemeRow(float y)
  {
    float w = rowsContent.rect.width > 10 ? rowsContent.rect.width : 760;
    var row = UiUtil.NewRect("Row Theme", rowsContent);
    At(row, 0, y, w, 56);

    var t = UiUtil.NewText("Title", row, 15, UiStyle.Rest, TextAnchor.MiddleLeft, default, false);
    t.raycastTarget = false;
    t.text = "Theme";
    At(t.rectTransform, 4, 6, w - CtrlW - 60, 22);
    var d = UiUtil.NewText("Desc", row, 12, UiStyle.Muted, TextAnchor.UpperLeft, default, false);
    d.raycastTarget = false;
    d.textWrappingMode = TextWrappingModes.Normal;
    d.text = "The whole interface's look. A category can still be drawn in the other one (its Theme tab).";
    At(d.rectTransform, 4, 28, w - CtrlW - 60, 26);

    // With Path of Valheiman installed the theme is its look, so the row only says so.
    if (PovBridge.Present)
    {
      d.text = "Path of Valheiman's look while that mod is installed. Runeheim and Elden Ring come back without it.";
      var text = UiUtil.NewText("Value", row, 14, UiStyle.Selected, TextAnchor.MiddleRight, default, true);
      text.raycastTarget = false;
      text.text = "Path of Valheiman";
      At(text.rectTransform, w - CtrlW - 4, 13, CtrlW, 30);
      var divPov = UiUtil.NewImage("Line", row, new(1, 1, 1, 0.05f));
      divPov.raycastTarget = false;
      At(divPov.rectTransform, 0, 55, w, 1);
      return y + 56;
    }

    var kinds = PovBridge.Present
      ? new[] { Plugin.ThemeKind.Automatic, Plugin.ThemeKind.Runeheim, Plugin.ThemeKind.EldenRing, Plugin.ThemeKind.PathOfValheiman }
      : new[] { Plugin.ThemeKind.Runeheim, Plugin.ThemeKind.EldenRing };
    var names = Array.ConvertAll(kinds, k => k switch {
      Plugin.ThemeKind.EldenRing => "Elden Ring",
      Plugin.ThemeKind.Runeheim => "Runeheim",
      Plugin.ThemeKind.Automatic => "Automatic",
      _ => "Path of Valheiman",
    });

    At((RectTransform)RhDropdown.Create(row, new(CtrlW, 30), () => names,
        // A stored choice that is not in the list shows the last theme of the mod's own instead.
        () =>
        {
          // If neither the stored theme nor the last own theme is in the list, the first entry
          // shows.
          int i = Array.IndexOf(kinds, Plugin.ThemeChoice.Value);
          if (i < 0 && Plugin.LastOwnTheme != null) i = Array.IndexOf(kinds, Plugin.LastOwnTheme.Value);
          return Mathf.Max(0, i);
        },
        i => Plugin.ThemeChoice.Value = kinds[i], overlay).transform,
      w - CtrlW - 4, 13, CtrlW, 30);
    var div = UiUtil.NewImage("Line", row, new(1, 1, 1, 0.05f));
    div.raycastTarget = false;
    At(div.rectTransform, 0, 55, w, 1);
    return y + 56;
  }

  // The colour swatch shown next to a colour choice in the dropdown, if it has one.
  static Color? Swatch(Appearance.Option o, UiPart p, string[] choices, int i)
  {
    if (o.Swatches == null || i < 0 || i >= choices.Length) return null;
    var v = choices[i];
    if (v == "Same as global") return null;
    if (v == "Custom...")
    {
      var hex = Appearance.HexEntry(p, o.Key);
      return hex != null && ColorUtility.TryParseHtmlString(hex.Value, out var c) ? c : null;
    }
    // The swatch is found by the choice's position in o.Choices, not in the list shown, which
    // ChoicesFor may order or filter differently.
    var idx = Array.IndexOf(o.Choices, v);
    return idx >= 0 && idx < o.Swatches.Length ? o.Swatches[idx] : null;
  }

  // -- presets and copying --------------------------------------------------

  string[] PresetChoices()
  {
    // Order: the head, PovTheme's presets, default, saved presets, save, then one delete entry per
    // listed saved preset.
    var list = new List<string> { PresetHead };
    // While PovTheme is active its own presets come first.
    if (PovTheme.Active)
      foreach (var (n, _) in Appearance.PovPresets) list.Add(n);
    list.Add(PresetDefault);
    // The built-in presets are left out of the saved ones while PovTheme is active.
    var saved = Appearance.Presets().ToList();
    if (PovTheme.Active) saved.RemoveAll(Appearance.IsBuiltIn);
    list.AddRange(saved);
    list.Add(PresetSave);
    foreach (var n in saved) list.Add(DeleteMark + n);
    var choices = list.ToArray();
    // The new list is only adopted when it differs, so the dropdown keeps the same array while
    // nothing changes.
    if (choices.Length != presetChoices.Length || string.Join("|", choices) != string.Join("|", presetChoices))
      presetChoices = choices;
    return presetChoices;
  }

  void PresetPicked(int i)
  {
    // This rebuilds the same cached list the dropdown showed, unless the presets changed in
    // between.
    var choices = PresetChoices();
    if (i < 0 || i >= choices.Length) return;
    var v = choices[i];
    // The head entry is what the dropdown shows, so picking it does nothing.
    if (v == PresetHead) return;
    if (v == PresetDefault) Appearance.ResetAll();
    else if (v == PresetSave)
    {
      saveRow.gameObject.SetActive(true);
      presetName.ActivateInputField();
    }
    else if (v.StartsWith(DeleteMark)) Appearance.DeletePreset(v.Substring(DeleteMark.Length));
    else if (PovTheme.Active && Appearance.IsBuiltIn(v)) Appearance.LoadBuiltIn(v);
    else Appearance.LoadPreset(v);
    Rebuild();
  }

  void SavePreset()
  {
    Appearance.SavePreset(presetName.text);
    presetName.SetTextWithoutNotify("");
    // The box hides again after saving, whatever the name was.
    saveRow.gameObject.SetActive(false);
  }

  string[] CopyChoices()
  {
    // Index 0 is a placeholder, and the current part is left out.
    var list = new List<string> { "Choose a category..." };
    foreach (var p in Appearance.Parts)
      if (p != part) list.Add(Appearance.Name(p));
    var arr = list.ToArray();
    if (copyChoices == null || string.Join("|", arr) != string.Join("|", copyChoices))
      copyChoices = arr;
    return copyChoices;
  }

  void CopyPicked(int i)
  {
    // Ignores the placeholder and no pick.
    if (i <= 0) return;
    var name = CopyChoices()[i];
    // The pick is matched back to a part by its display name.
    foreach (var p in Appearance.Parts)
      if (Appearance.Name(p) == name) Appearance.CopyPart(part, p);
    Rebuild();
  }

  // -- per-option plumbing --------------------------------------------------

  // Places r by its top-left corner, y counting down from the parent's top.
  internal static void At(RectTransform r, float x, float y, float w, float h)
  {
    // For example, At(r, 24, 58, 220, 28) puts the top-left corner at (24, -58).
    r.pivot = r.anchorMax = r.anchorMin = new(0f, 1f);
    r.sizeDelta = new(w, h);
    r.anchoredPosition = new(x, -y);
  }

  internal static TMP_Text Label(RectTransform parent, string text, float x, float y, float w, int size, Color c,
    bool heading = false)
  {
    var t = UiUtil.NewText("Label", parent, size, c, TextAnchor.MiddleLeft, default, heading);
    t.raycastTarget = false;
    t.textWrappingMode = TextWrappingModes.NoWrap;
    t.overflowMode = TextOverflowModes.Ellipsis;
    t.text = text;
    // The height is the font size plus 8. For example, size 13 gives 21.
    At(t.rectTransform, x, y, w, size + 8);
    return t;
  }

  // The HUD format rows, for the Formats page and for search. A format whose setting is missing
  // is left out.
  List<Fmt> FormatList()
  {
    var l = new List<Fmt>();
    void AddFormat<T>(ConfigEntry<T> e, string group, string title, string desc, System.Func<T, string> name)
      where T : struct, System.Enum
    {
      // A missing setting adds no row.
      if (e != null)
        l.Add(new Fmt { Group = group, Title = title, Desc = desc, Entry = e,
          Make = y => FormatRow(e, title, desc, name, y) });
    }
    // The name function gives both the dropdown's text and the reset tooltip's "Back to ..." text.
    AddFormat(HudFormats.Vitals, "Numbers", "Vitals numbers", "How health, stamina and eitr numbers are written.", v => v switch {
      HudFormats.VitalsFmt.Percent => "78%",
      HudFormats.VitalsFmt.CurrentOfMax => "312 / 400",
      HudFormats.VitalsFmt.Current => "312",
      _ => "Hidden"
    });
    AddFormat(HudFormats.Big, "Numbers", "Big numbers", "Large values like a big rune shield.", v => v switch {
      HudFormats.BigFmt.Grouped => "3,450",
      HudFormats.BigFmt.Plain => "3450",
      _ => "3.4k"
    });
    AddFormat(HudFormats.Timers, "Numbers", "Timers", "Status effect and food timers. No text keeps only the draining ring or line.", v => v switch {
      HudFormats.TimerFmt.Seconds => "118s",
      HudFormats.TimerFmt.Short => "2m",
      HudFormats.TimerFmt.Clock => "1:58",
      HudFormats.TimerFmt.AsBefore => "As before",
      _ => "No text"
    });
    AddFormat(HudFormats.Clock, "Minimap", "Clock", "The time under the minimap.", v => v switch {
      HudFormats.ClockFmt.H12 => "10:48 PM",
      HudFormats.ClockFmt.H24 => "22:48",
      _ => "Hidden"
    });
    AddFormat(HudFormats.Day, "Minimap", "Day", "The day count under the minimap.", v => v switch {
      HudFormats.DayFmt.Shown => "Day 5",
      _ => "Hidden"
    });
    AddFormat(HudFormats.Place, "Health, stamina and eitr", "Number placement", "Where the health, stamina and eitr numbers sit.", v => v switch {
      HudFormats.VitalsPlace.InsideCenter => "Inside, centered",
      HudFormats.VitalsPlace.AfterLongest => "After the longest bar",
      HudFormats.VitalsPlace.InsideLeft => "Inside, left",
      HudFormats.VitalsPlace.LeftOfIcons => "Left of the icons",
      _ => "Above each bar"
    });
    AddFormat(HudFormats.Shield, "Health, stamina and eitr", "Rune shield", "As glass over the health bar (a shield bigger than your health reaches past it), or as its own bar above health.", v => v == HudFormats.ShieldLook.GlassOverHealth ? "Over health" : "Own bar");

    // The longest bar is a number, so it gets a slider row.
    if (HudFormats.MaxBar != null)
      l.Add(new Fmt { Group = "Health, stamina and eitr", Title = "Longest bar",
        Desc = "The longest a vitals bar grows; past it all bars shorten together.",
        Entry = HudFormats.MaxBar, Make = LongestBarRow });
    return l;
  }

  // The dot beside a part in the left list: on while any of its options has changed, or, for
  // Global while PovTheme is active, any HUD format.
  class ChangedDot : MonoBehaviour
  {
    Image dot;
    UiPart p;
    int seen = -1, seenFormats = -1;
    bool seenPov;

    public void Bind(Image d, UiPart part)
    {
      dot = d;
      p = part;
    }

    void Update()
    {
      // Recomputes only when an option, a format or PovTheme.Active has changed. The -1 start
      // forces the first check.
      if (seen == Appearance.Version && seenFormats == HudFormats.Version && seenPov == PovTheme.Active) return;
      seen = Appearance.Version;
      seenFormats = HudFormats.Version;
      seenPov = PovTheme.Active;
      // Global's dot also covers the HUD formats while PovTheme is active.
      bool changed = p == UiPart.Global && PovTheme.Active && HudFormats.AnyChanged;
      foreach (var o in Appearance.Options)
      {
        if (o.AppliesTo(p) && Appearance.IsChanged(p, o.Key))
        {
          changed = true;
          break;
        }
      }
      dot.enabled = changed;
    }
  }
}
