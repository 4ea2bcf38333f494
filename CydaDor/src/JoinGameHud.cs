/*
 * Replaces the start menu's server list with a custom card that owns almost no state of its own
 * and mirrors the vanilla ServerListGui every frame. Tick fetches and caches that component, then
 * copies the server count, list tabs, server rows, tool visibility, filter text and help popup
 * onto the card. User actions go back to vanilla by invoking the matching vanilla button's
 * onClick, so vanilla keeps all behaviour. ServerRow objects are pooled and each copies one active
 * vanilla list element, ordered top to bottom. Tab and tool buttons are rebuilt or laid out again
 * only when the tab count or the visible-tool pattern changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor {
  public class JoinGameHud : UiElement {
    /// <summary>
    /// Card size; many offsets use W - 72, which is the card width minus a 36px margin on each
    /// side.
    /// </summary>
    const float W = 780, H = 620;
    const float RowH = 38, BtnH = 40;
    /// <summary>
    /// Set in Awake and read by the static Active check; a later Awake replaces it.
    /// </summary>
    static JoinGameHud instance;

    readonly List<ServerRow> rows = new List<ServerRow>();
    readonly List<RuneButton> listTabs = new List<RuneButton>();
    // Server tools mirrored from vanilla's buttons; each is shown only while
    // vanilla shows its own.
    readonly List<(string src, string label, RuneButton btn)> tools = new List<(string, string, RuneButton)>();
    /// <summary>
    /// One '0' or '1' per entry in tools, in order; starting empty means the first six-character
    /// key always differs and forces a layout.
    /// </summary>
    string toolLayout = "";
    /// <summary>
    /// Reused buffer of vanilla tab buttons, refilled on each SyncTabs call.
    /// </summary>
    readonly List<Button> tabScan = new List<Button>();
    /// <summary>
    /// Reused buffer of the active vanilla list elements, refilled and sorted on each SyncRows
    /// call.
    /// </summary>
    readonly List<Transform> elems = new List<Transform>();
    ServerListGui gui;
    RectTransform frame, listContent, info;
    TMP_Text count, infoTitle, infoBody;
    TMP_InputField filter;
    RuneButton back, connect;

    protected override bool PadScreen { get { return true; } }
    public override string Title { get { return "Join game"; } }
    static FejdStartup F { get { return FejdStartup.instance; } }
    /// <summary>
    /// True only when an instance exists, both enable settings are on and the start panel and
    /// server list panel are both active in the hierarchy.
    /// </summary>
    public static bool Active {
      get { return instance != null && Plugin.Enabled.Value && instance.Enabled.Value && OnServerList; }
    }
    static bool OnServerList {
      get { return F != null && F.m_startGamePanel != null && F.m_startGamePanel.activeInHierarchy
          && F.m_serverListPanel != null && F.m_serverListPanel.activeInHierarchy; }
    }
    /// <summary>
    /// Hidden while the add-server dialog is open, even on the server list.
    /// </summary>
    protected override bool ShouldShow { get { return OnServerList && !AddServerHud.Open; } }

    void Awake() { instance = this; }

    protected override void Build() {
      Rect.sizeDelta = new Vector2(W, H);

      frame = UiUtil.NewRect("Frame", Rect);
      UiParts.Place(frame, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(W, H));
      UiParts.Panel(frame);
      UiParts.Crest(frame);
      RoundBackdrop.Add(frame);
      UiParts.Title(frame, "Select Server");

      count = UiParts.Label(frame, "", 15, Theme.Muted, TextAnchor.MiddleRight);
      UiParts.Place(count.rectTransform, new Vector2(1f, 1f), new Vector2(-36f, -36f), new Vector2(120f, 24f));
      count.alignment = TextAlignmentOptions.Right;

      // Start / Join tabs; Join is the one shown here.
      RuneButton a = RuneButton.Create(frame, "Start Game", new Vector2(150, 32), () => PressTab("Host"));
      UiParts.Place(a.transform as RectTransform, new Vector2(0, 1), new Vector2(36, -76), new Vector2(150, 32));
      // Join Game is the current screen, so its click does nothing; PressTab("Host") looks up a
      // sibling of the list panel named Host.
      RuneButton b = RuneButton.Create(frame, "Join Game", new Vector2(150, 32), () => {});
      UiParts.Place(b.transform as RectTransform, new Vector2(0, 1), new Vector2(196, -76), new Vector2(150, 32));
      // Fixed highlight predicates: Join is always drawn selected and Start never is.
      a.Selected = () => false;
      b.Selected = () => true;

      // List viewport.
      RectTransform view = UiUtil.NewRect("List", frame);
      view.anchorMin = Vector2.zero; view.anchorMax = Vector2.one;
      // The bottom inset of 148 leaves room for Back/Connect at y 36 and tools/filter near y
      // 96–100. The top inset of 162 clears the title, the Start/Join tabs at -76 and the list
      // tabs at -118.
      view.offsetMin = new Vector2(36, 148);
      view.offsetMax = new Vector2(-36, -162);
      Image slot = view.gameObject.AddComponent<Image>();
      UiUtil.Look(slot, KitDraw.Look.Well, Theme.SlotSprite);
      slot.raycastTarget = true;
      view.gameObject.AddComponent<RectMask2D>();
      ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
      listContent = UiUtil.NewRect("Content", view);
      listContent.anchorMin = new Vector2(0, 1); listContent.anchorMax = new Vector2(1, 1);
      listContent.pivot = new Vector2(0.5f, 1);
      listContent.offsetMin = listContent.offsetMax = Vector2.zero;
      scroll.content = listContent;
      scroll.horizontal = false;
      scroll.movementType = ScrollRect.MovementType.Clamped;
      scroll.scrollSensitivity = 30;
      SmoothScroll.On(scroll);

      // Filter box. Rebuilt from scratch but bound to vanilla's GUIInputField so
      // typing still filters; see MakeFilter.
      filter = MakeFilter(frame);

      // Server tools, laid out right to left by SyncTools.
      foreach ((string src, string label) in new[] {
        ("Refresh", "Refresh"), ("FavoriteButton", "Favorite"), ("RemoveButton", "Remove"),
        ("MoveUpButton", "Up"), ("MoveDownButton", "Down"), ("Add server", "Add server")}) {
        // Both lambdas look the vanilla button up by name on every call, so a missing child leaves
        // the tool disabled and pressing it does nothing.
        string child = src;
        RuneButton tb = RuneButton.Create(frame, label, new Vector2(100, BtnH), () => Press(child));
        tb.Interactable = () => { Button b2 = Find(child); return b2 != null && b2.interactable; };
        tools.Add((src, label, tb));
      }

      back = RuneButton.Create(frame, "Back", new Vector2(170, BtnH), () => Press("Back"));
      UiParts.Place(back.transform as RectTransform, new Vector2(0, 0), new Vector2(36, 36), new Vector2(170, BtnH));
      // Runs vanilla's join button only while it is interactable; the Interactable predicate below
      // applies the same test so the button greys out to match.
      connect = RuneButton.Create(frame, "Connect", new Vector2(230, BtnH), () => {
        Button join = gui != null ? gui.m_joinGameButton : null;
        if (join != null && join.interactable) join.onClick.Invoke();
      });
      connect.Interactable = () => gui != null && gui.m_joinGameButton != null && gui.m_joinGameButton.interactable;
      UiParts.Place(connect.transform as RectTransform, new Vector2(1, 0), new Vector2(-36, 36), new Vector2(230, BtnH));

      // Info popup mirroring vanilla's "Server help".
      info = UiUtil.NewRect("Info", Rect);
      // The popup is anchored bottom-left with a top pivot and y -20, so it hangs 20px below the
      // card; Tick resets its height.
      info.anchorMin = info.anchorMax = Vector2.zero;
      info.pivot = new Vector2(0, 1);
      info.anchoredPosition = new Vector2(0, -20);
      info.sizeDelta = new Vector2(W, 200);
      UiParts.Panel(info);
      RoundBackdrop.Add(info);
      infoTitle = UiParts.Title(info, "");
      infoBody = UiUtil.NewText("Body", info, 15, Theme.Text);
      RectTransform ib = infoBody.rectTransform;
      ib.anchorMin = Vector2.zero; ib.anchorMax = Vector2.one;
      ib.offsetMin = new Vector2(36, 36); ib.offsetMax = new Vector2(-36, -80);
    }

    protected override void ApplyTheme() {}

    protected override void Tick() {
      // Cached after the first success; until the component exists, Tick stops here and leaves
      // every mirrored element as it is.
      if (gui == null) gui = F.m_serverListPanel.GetComponent<ServerListGui>();
      if (gui == null) return;
      count.text = gui.m_serverCount != null ? Strip(gui.m_serverCount.text) : "";
      SyncTabs();
      SyncRows();
      SyncTools();
      // Vanilla's text is copied in only while our field is unfocused, so typing is never
      // overwritten. SetTextWithoutNotify keeps this copy from firing onValueChanged and writing
      // back to vanilla.
      if (gui.m_filterInputField != null && !filter.isFocused && filter.text != gui.m_filterInputField.text)
        filter.SetTextWithoutNotify(gui.m_filterInputField.text);

      // Shown only while vanilla's help child is active; title and body fall back to "Note" and
      // empty when their children are missing.
      Transform help = F.m_serverListPanel.transform.Find("Server help");
      bool helpOn = help != null && help.gameObject.activeInHierarchy;
      info.gameObject.SetActive(helpOn);
      if (helpOn) {
        Transform topic = help.Find("topic"), text = help.Find("Text");
        infoTitle.text = topic != null ? Strip(topic.GetComponent<TMP_Text>()?.text) : "Note";
        infoBody.text = text != null ? Strip(text.GetComponent<TMP_Text>()?.text) : "";
        // Size the card to its text rather than leaving a block of dead space.
        float bodyH = infoBody.GetPreferredValues(infoBody.text, W - 72, 0).y;
        info.sizeDelta = new Vector2(W, 80 + bodyH + 36);
      }
    }

    void SyncTabs() {
      TabHandler th = gui.m_serverListTabHandler;
      tabScan.Clear();
      if (th != null)
        foreach (TabHandler.Tab t in th.m_tabs)
          if (t.m_button != null) tabScan.Add(t.m_button);

      // Rebuilt only when the tab count changes; labels are refreshed every frame below. With
      // total 708 and 3 tabs, each is (708 - 20) / 3 ≈ 229.3 wide, placed at x 36, 275.3 and
      // 514.7.
      if (tabScan.Count != listTabs.Count) {
        foreach (RuneButton b in listTabs) if (b) Destroy(b.gameObject);
        listTabs.Clear();
        const float total = W - 72, gap = 10;
        float w = tabScan.Count > 0 ? (total - gap * (tabScan.Count - 1)) / tabScan.Count : 0;
        for (int i = 0; i < tabScan.Count; i++) {
          int idx = i;
          RuneButton rb = RuneButton.Create(frame, "", new Vector2(w, 34), () => {
            Button b = TabButton(idx);
            if (b != null && b.interactable) b.onClick.Invoke();
          });
          // Highlighted while the handler reports this index as active; the closure keeps the
          // handler read during this rebuild.
          rb.Selected = () => th != null && th.GetActiveTab() == idx;
          UiParts.Place(rb.transform as RectTransform, new Vector2(0, 1), new Vector2(36 + i * (w + gap), -118), new Vector2(w, 34));
          listTabs.Add(rb);
        }
      }
      for (int i = 0; i < listTabs.Count; i++) {
        // After a rebuild listTabs and tabScan have equal counts, so tabScan[i] is in range.
        TMP_Text t = tabScan[i].GetComponentInChildren<TMP_Text>(true);
        listTabs[i].SetText(t != null ? Strip(t.text) : "");
      }
    }

    /// <summary>
    /// Reads the handler again at click time; an index past the current tab list returns null and
    /// the click is dropped.
    /// </summary>
    Button TabButton(int i) {
      TabHandler th = gui != null ? gui.m_serverListTabHandler : null;
      return th != null && i < th.m_tabs.Count ? th.m_tabs[i].m_button : null;
    }

    void SyncRows() {
      // Only elements that are activeSelf and carry a Button count as servers.
      elems.Clear();
      if (gui.m_serverListRoot != null)
        foreach (Transform t in gui.m_serverListRoot)
          if (t.gameObject.activeSelf && t.GetComponent<Button>() != null) elems.Add(t);
      // Descending anchoredPosition.y puts the element highest in the vanilla list first, so row
      // order follows screen order rather than sibling order.
      elems.Sort((a, b) => ((RectTransform)b).anchoredPosition.y.CompareTo(((RectTransform)a).anchoredPosition.y));

      while (rows.Count < elems.Count) rows.Add(ServerRow.Create(listContent, rows.Count));
      for (int i = 0; i < rows.Count; i++) {
        bool on = i < elems.Count;
        if (rows[i].gameObject.activeSelf != on) rows[i].gameObject.SetActive(on);
        if (!on) continue;
        // Row i sits at y = -8 - i × 38, with 34px rows leaving 4px gaps; row 2 lands at -84.
        // Content height is count × 38 + 16, so five servers give 206.
        rows[i].Show(elems[i]);
        ((RectTransform)rows[i].transform).anchoredPosition = new Vector2(0, -8 - i * RowH);
      }
      listContent.sizeDelta = new Vector2(0, elems.Count * RowH + 16);
    }

    void SyncTools() {
      // One character per tool in list order: '1' when its vanilla button exists and is active in
      // the hierarchy.
      var sb = new System.Text.StringBuilder();
      foreach ((string src, string label, RuneButton btn) in tools) {
        Button b = Find(src);
        sb.Append(b != null && b.gameObject.activeInHierarchy ? '1' : '0');
      }
      string key = sb.ToString();
      // When the visibility pattern is unchanged, the previous layout is kept and nothing is
      // placed again.
      if (key == toolLayout) return;
      toolLayout = key;
      float x = W - 36, w = 100, gap = 10;
      // Placed right to left from W - 36 = 744; labels longer than 8 characters get 130px, others
      // 100px. With only Refresh and Add server visible, Add server goes at 614 and Refresh at
      // 504, leaving x = 494, so the filter gets 494 - 46 = 448 wide, with a floor of 140.
      for (int i = tools.Count - 1; i >= 0; i--) {
        (string src, string label, RuneButton btn) = tools[i];
        bool on = key[i] == '1';
        btn.gameObject.SetActive(on);
        if (!on) continue;
        float bw = label.Length > 8 ? 130 : w;
        x -= bw;
        UiParts.Place(btn.transform as RectTransform, Vector2.zero, new Vector2(x, 96), new Vector2(bw, BtnH));
        x -= gap;
      }
      // Filter takes the card width the tools do not.
      const float left = 36;
      float fw = Mathf.Max(140, x - left - 10);
      UiParts.Place(filter.transform as RectTransform, Vector2.zero, new Vector2(left, 100), new Vector2(fw, 32));
    }

    /// <summary>
    /// Looks for the named child directly under the list panel; a missing panel, child or Button
    /// component yields null.
    /// </summary>
    Button Find(string child) {
      if (F == null || F.m_serverListPanel == null) return null;
      Transform t = F.m_serverListPanel.transform.Find(child);
      return t != null ? t.GetComponent<Button>() : null;
    }

    /// <summary>
    /// Fires only when the vanilla button is interactable and active in the hierarchy, so hidden
    /// vanilla tools cannot be triggered.
    /// </summary>
    void Press(string child) {
      Button b = Find(child);
      if (b != null && b.interactable && b.gameObject.activeInHierarchy) b.onClick.Invoke();
    }

    // Tabs live one level above the list panel.
    void PressTab(string name) {
      Transform t = F != null && F.m_serverListPanel != null ? F.m_serverListPanel.transform.parent.Find(name) : null;
      Button b = t != null ? t.GetComponent<Button>() : null;
      if (b != null && b.interactable) b.onClick.Invoke();
    }

    // Vanilla's filter is a GUIInputField. This is a TMP_InputField built from
    // scratch; each change is written through to vanilla's field and vanilla's
    // filter is rerun.
    TMP_InputField MakeFilter(RectTransform parent) {
      RectTransform go = UiUtil.NewRect("Filter", parent);
      Image bg = go.gameObject.AddComponent<Image>();
      UiUtil.Look(bg, KitDraw.Look.Slot, Theme.FieldSprite);
      bg.raycastTarget = true;
      WorldSelectHud.CleanUnderline(go);

      RectTransform area = UiUtil.NewRect("Text Area", go);
      UiUtil.Stretch(area);
      area.offsetMin = new Vector2(12, 4);
      area.offsetMax = new Vector2(-12, -4);
      area.gameObject.AddComponent<RectMask2D>();

      TMP_Text text = UiUtil.NewText("Text", area, 15, Theme.Text, TextAnchor.MiddleLeft);
      UiUtil.Stretch(text.rectTransform);
      text.textWrappingMode = TextWrappingModes.NoWrap;

      TMP_Text holder = UiUtil.NewText("Placeholder", area, 15, Theme.Muted, TextAnchor.MiddleLeft);
      UiUtil.Stretch(holder.rectTransform);
      holder.text = "Filter";
      holder.fontStyle = FontStyles.Italic;

      TMP_InputField field = go.gameObject.AddComponent<TMP_InputField>();
      field.textViewport = area;
      field.textComponent = text;
      field.placeholder = holder;
      field.targetGraphic = bg;
      if (Fonts.Ready) field.fontAsset = Fonts.Body;
      field.pointSize = 15;
      field.caretColor = Theme.Accent;
      field.selectionColor = new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.35f);
      // Returns early when vanilla already holds this text, which stops the echo from Tick's copy.
      // Otherwise it writes the text through and asks vanilla to rerun its filter.
      field.onValueChanged.AddListener(v => {
        var gf = gui != null ? gui.m_filterInputField : null;
        if (gf == null || gf.text == v) return;
        gf.text = v; gui.OnServerFilterChanged(true);
      });
      UiUtil.ShowCaret(field, field.caretColor);
      return field;
    }

    /// <summary>
    /// The non-greedy pattern removes each &lt;...&gt; tag separately, then trims;
    /// "&lt;b&gt;Name&lt;/b&gt; " becomes "Name", and null or empty gives "".
    /// </summary>
    static string Strip(string s) {
      return string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "").Trim();
    }
    protected override void HideVanilla(bool on) {}
  }

  // One server row mirroring a vanilla list element; the list positions it.
  public class ServerRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler {
    /// <summary>
    /// vanilla is the mirrored element's Button, replaced on each Show; hover is set by the pointer
    /// handlers and applied on the next Show.
    /// </summary>
    Image bg, status, lockIcon, cross;
    TMP_Text name_, meta;
    Button vanilla;
    bool hover;

    /// <summary>
    /// The row stretches across the content with 10px insets and is 34px tall; SyncRows sets its y.
    /// The name takes the left 55% after 44px for the status icon, and meta takes the rest minus
    /// 70px reserved for the two right-hand icons.
    /// </summary>
    public static ServerRow Create(RectTransform parent, int i) {
      RectTransform rt = UiUtil.NewRect("Server " + i, parent);
      rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1);
      rt.pivot = new Vector2(0.5f, 1);
      rt.offsetMin = new Vector2(10, -34); rt.offsetMax = new Vector2(-10, 0);
      ServerRow row = rt.gameObject.AddComponent<ServerRow>();
      row.bg = rt.gameObject.AddComponent<Image>();
      row.bg.raycastTarget = true;
      row.status = Icon(rt, "Status", new Vector2(14, 0), 20);
      row.name_ = UiParts.Label(rt, "", 16, Theme.Text, TextAnchor.MiddleLeft);
      row.name_.rectTransform.anchorMin = Vector2.zero; row.name_.rectTransform.anchorMax = new Vector2(0.55f, 1);
      row.name_.rectTransform.offsetMin = new Vector2(44, 0); row.name_.rectTransform.offsetMax = Vector2.zero;
      row.name_.alignment = TextAlignmentOptions.Left;
      row.name_.textWrappingMode = TextWrappingModes.NoWrap;
      row.name_.overflowMode = TextOverflowModes.Ellipsis;
      row.meta = UiParts.Label(rt, "", 13, Theme.Muted, TextAnchor.MiddleRight);
      row.meta.rectTransform.anchorMin = new Vector2(0.55f, 0); row.meta.rectTransform.anchorMax = Vector2.one;
      row.meta.rectTransform.offsetMin = new Vector2(12, 0); row.meta.rectTransform.offsetMax = new Vector2(-70, 0);
      row.meta.alignment = TextAlignmentOptions.Right;
      row.meta.textWrappingMode = TextWrappingModes.NoWrap;
      row.meta.overflowMode = TextOverflowModes.Ellipsis;
      row.cross = Icon(rt, "Crossplay", new Vector2(-40, 0), 22, right: true);
      row.lockIcon = Icon(rt, "Private", new Vector2(-12, 0), 20, right: true);
      return row;
    }

    /// <summary>
    /// Anchored at the left or right middle, with pos measured from that edge; raycastTarget is off
    /// so clicks reach the row background and its handlers.
    /// </summary>
    static Image Icon(RectTransform parent, string name, Vector2 pos, float size, bool right = false) {
      Image img = UiUtil.NewImage(name, parent, Color.white);
      RectTransform rt = img.rectTransform;
      rt.anchorMax = rt.anchorMin = new Vector2(right ? 1 : 0, 0.5f);
      rt.pivot = new Vector2(right ? 1 : 0, 0.5f);
      rt.anchoredPosition = pos;
      rt.sizeDelta = new Vector2(size, size);
      img.preserveAspect = true;
      img.raycastTarget = false;
      return img;
    }

    /// <summary>
    /// Called every frame for each active row; text is only assigned when it changed, to avoid
    /// needless TMP rebuilds.
    /// </summary>
    public void Show(Transform e) {
      vanilla = e.GetComponent<Button>();
      // modifiers/version/players are the visible status columns, mirrored below.
      string nameText = Text(e, "name");
      string modifiers = Text(e, "modifiers"), version = Text(e, "version"), players = Text(e, "players");
      if (name_.text != nameText) name_.text = nameText;
      // Only non-empty parts are joined, separated by five spaces; with no modifiers, a version
      // and a player count give "version     players".
      string metaText = string.Join("     ", new[] { modifiers, version, players }
        .Where(s => s.Length > 0));
      if (meta.text != metaText) meta.text = metaText;

      Mirror(status, e.Find("status"));
      Mirror(lockIcon, e.Find("Private"));
      Mirror(cross, e.Find("crossplay"));

      Transform sel = e.Find("selected");
      bool selected = sel != null && sel.gameObject.activeSelf;
      // Selected rows get the accent at 0.45 alpha; hovered rows get white at 0.07; the rest are
      // transparent.
      bg.sprite = Theme.RowSprite; bg.type = Image.Type.Sliced;
      bg.color = selected ? new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.45f)
        : (hover ? new Color(1, 1, 1, 0.07f) : Color.clear);
      // The early return skips the Theme.Text reset below, so under the clean style the name color
      // set here stays.
      if (UiStyle.Clean) {
        // No row fill; the name color carries the state.
        bg.color = Color.clear;
        name_.color = selected ? UiStyle.Selected : hover ? UiStyle.Hover : UiStyle.Rest;
        // Informational, not interactive; the muted value color is too heavy.
        meta.color = new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.55f);
        return;
      }
      name_.color = Theme.Text;
    }

    // Copies a vanilla icon's sprite and color onto ours.
    static void Mirror(Image ours, Transform v) {
      // Our icon is enabled only when the vanilla child exists, is activeSelf and has an Image
      // with a sprite; otherwise it is hidden.
      Image src = v != null ? v.GetComponent<Image>() : null;
      bool on = src != null && v.gameObject.activeSelf && src.sprite != null;
      if (ours.enabled != on) ours.enabled = on;
      if (on) {
        if (ours.sprite != src.sprite) ours.sprite = src.sprite;
        // Under the clean style the lock takes the rest color; other icons keep
        // vanilla's color.
        ours.color = UiStyle.Clean && v.name == "Private" ? UiStyle.Rest : src.color;
      }
    }

    /// <summary>
    /// Returns "" unless the child exists with an activeSelf TMP_Text; tags are stripped the same
    /// way as in JoinGameHud.Strip.
    /// </summary>
    static string Text(Transform t, string child) {
      Transform c = t.Find(child);
      TMP_Text x = c != null ? c.GetComponent<TMP_Text>() : null;
      return x != null && x.gameObject.activeSelf ? Regex.Replace(x.text ?? "", "<.*?>", "").Trim() : "";
    }

    public void OnPointerEnter(PointerEventData e) { hover = true; }
    public void OnPointerExit(PointerEventData e) { hover = false; }
    /// <summary>
    /// Ignores everything except left clicks on an interactable row. A click selects through
    /// vanilla's row button; a double click then also presses the join button of the ServerListGui
    /// found among the row's parents.
    /// </summary>
    public void OnPointerClick(PointerEventData e) {
      if (e.button != PointerEventData.InputButton.Left || vanilla == null || !vanilla.interactable) return;
      vanilla.onClick.Invoke();
      if (e.clickCount == 2) {
        Button join = vanilla.GetComponentInParent<ServerListGui>()?.m_joinGameButton;
        if (join != null && join.interactable) join.onClick.Invoke();
      }
    }
  }
}
