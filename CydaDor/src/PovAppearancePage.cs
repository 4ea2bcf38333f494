using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Api = Valheiman.Api;

namespace CydaDor {
  // 'Appear Like' page for Path of Valheiman.
  //
  // The worn pieces are listed on the left; the looks the chosen piece can take sit in a grid on the
  // right, under a search box, with the rune count and the Transmog button below them.
  public class PovAppearancePage : MonoBehaviour {
    // Plain numbers in one place, nothing like a config file.
    private const float X = 24f, Y = 88f;
    /// <summary>
    /// List rows are RowH apart, and each row box is 6 pixels shorter, which leaves a gap between
    /// rows.
    /// </summary>
    private const float ListW = 186f, RowH = 48f;  // Worn list
    private const float GridX = 224f, GridW = 412f;  // rows of five 64-pixel picture boxes
    /// <summary>
    /// Grid cells step Cell + CellGap = 72 pixels, so column 4 starts at 4 * 72 + 2 = 290 and ends
    /// at 354.
    /// </summary>
    private const float Cell = 64f, CellGap = 8f;
    private const float SearchY = 128f, GridY = 162f; // the box is under the names
    private const float BarY = 492f;
    private const int Columns = 5;
    private const float LockedW = 108f;

    private RectTransform page;
    private RectTransform rowRoot;    // the Worn list, fixed
    private RectTransform cellContent;// only the grid below it scrolls
    private ItemDrop.ItemData chosen;
    // What the player has picked and not yet put on. Kept for every item at once, rather than one
    // slot, so that moving to another item and back cannot lose what was chosen: the look is a box,
    // and it only goes on when the player presses the button.
    private readonly System.Collections.Generic.Dictionary<ItemDrop.ItemData, ItemDrop.ItemData>
        pending = new System.Collections.Generic.Dictionary<ItemDrop.ItemData, ItemDrop.ItemData>();

    /// <summary>
    /// Read to tell whether a piece in hand is the one in the left hand, which decides the visual
    /// slot its look goes in.
    /// </summary>
    static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftHand =
        RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
    /// <summary>
    /// Null when the method is not found; Restore then does nothing rather than throw.
    /// </summary>
    static readonly System.Reflection.MethodInfo mSetupVis = HarmonyLib.AccessTools.Method(
        typeof(Humanoid), "SetupVisEquipment");

    // What the player has on, refreshed with the rest.
    readonly System.Collections.Generic.List<ItemDrop.ItemData> worn = new System.Collections.Generic.List<ItemDrop.ItemData>();

    TMP_Text title, lookName, count, why;
    TMP_Text empty, noLooks;
    TMP_InputField search;
    /// <summary>
    /// True only while this page has asked Jotunn to block input, so the block is released exactly
    /// once.
    /// </summary>
    bool searchBlocks;
    Image runeIcon;
    PlateButton apply, reset;
    readonly System.Collections.Generic.List<PovLookCell> rows = new System.Collections.Generic.List<PovLookCell>();
    readonly System.Collections.Generic.List<PovLookCell> cells = new System.Collections.Generic.List<PovLookCell>();
    /// <summary>
    /// Null forces the next Tick to redraw at once, skipping the quarter-second wait.
    /// </summary>
    string shownSig;
    float nextScan;

    /// <summary>
    /// Empty while no picks are shown on the character; otherwise Restore must run before the
    /// character can show only its own gear again.
    /// </summary>
    string wornSig = "";

    public static PovAppearancePage Create(RectTransform page) {
      var a = page.gameObject.AddComponent<PovAppearancePage>();
      a.page = page;
      a.Build();
      return a;
    }

    private static void At(RectTransform r, float x, float y, float w, float h) {
      r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
      r.sizeDelta = new Vector2(w, h);
      r.anchoredPosition = new Vector2(x, -y);
    }

    private TMP_Text Label(int size, Color c, bool heading, float x, float y, float w, float h, TextAlignmentOptions a) {
      var t = UiUtil.NewText("Text", page, size, c, TextAnchor.MiddleLeft, Vector2.zero, bold: heading);
      t.alignment = a;
      t.raycastTarget = false;
      t.textWrappingMode = TextWrappingModes.NoWrap;
      t.overflowMode = TextOverflowModes.Ellipsis;
      At(t.rectTransform, x, y, w, h);
      return t;
    }

    private void Build() {
      rowRoot = UiUtil.NewRect("Worn", page);
      At(rowRoot, X, Y, ListW, 396);

      title = Label(14, UiStyle.Hover, true, GridX, Y, 328f, 20f, TextAlignmentOptions.MidlineLeft);
      lookName = Label(12, UiStyle.Muted, false, GridX, 108f, 328f, 16f, TextAlignmentOptions.MidlineLeft);
      reset = PlateButton.Create(page, "Reset", new Vector2(76f, 26f), ResetChosen, 12f);
      reset.Eased = true;
      At((RectTransform)reset.transform, 560f, 92f, 76f, 26f);
      reset.Tip = "Reset";
      reset.TipBody = "Back to this item's own look. Free.";

      // Search box above the picture grid, so finding a look never means scrolling the whole list.
      search = CraftPanel.SearchBox(page, GridX, SearchY, 296f, 26f);
      // Any keystroke refilters on the next Tick instead of after up to 0.25 s.
      search.onValueChanged.AddListener(_ => shownSig = null);

      var locked = PlateButton.Create(page, "Show locked", new Vector2(LockedW, 26f), () => {
        var s = PovBridge.ShowLockedLooks;
        // The setting may be absent; the button then changes nothing but still redraws.
        if (s != null) s.Value = !s.Value;
        shownSig = null;
      }, 12f);
      locked.Eased = true;
      locked.Dim = () => PovBridge.ShowLockedLooks == null || !PovBridge.ShowLockedLooks.Value;
      locked.Tip = "Show locked";
      locked.TipBody = "Also list the looks you haven't unlocked yet, dimmed.";
      // Beside the search box, above the picture grid.
      At((RectTransform)locked.transform, 528f, SearchY, LockedW, 26f);
      noLooks = Label(13, UiStyle.Muted, false, GridX, 186f, GridW, 22f,
        TextAlignmentOptions.Center);

      // A fixed viewport over a grid that scrolls: a set wardrobe plus Hidden is more than can fit.
      var viewport = UiUtil.NewRect("Looks", page);
      At(viewport, GridX, GridY, GridW, 318f);
      var frame = viewport.gameObject.AddComponent<Image>();
      frame.color = Color.clear;
      // A clear image that takes raycasts lets the ScrollRect get drags and wheel input over the
      // empty parts of the viewport.
      frame.raycastTarget = true;
      viewport.gameObject.AddComponent<RectMask2D>();
      var scroll = viewport.gameObject.AddComponent<ScrollRect>();
      cellContent = UiUtil.NewRect("Content", viewport);
      // The content spans the viewport's width and hangs from its top; Draw sets its height.
      cellContent.anchorMin = new Vector2(0, 1);
      cellContent.anchorMax = new Vector2(1, 1);
      cellContent.pivot = new Vector2(0.5f, 1);
      cellContent.offsetMin = cellContent.offsetMax = Vector2.zero;
      scroll.content = cellContent;
      scroll.viewport = viewport;
      scroll.horizontal = false;
      scroll.movementType = ScrollRect.MovementType.Clamped;
      scroll.scrollSensitivity = 30f;
      SmoothScroll.On(scroll);

      // The rune and its count sit under the grid, so neither is hidden behind it.
      runeIcon = UiUtil.NewImage("Rune", page, Color.white);
      runeIcon.raycastTarget = false;
      runeIcon.preserveAspect = true;
      At(runeIcon.rectTransform, GridX, 496f, 32f, 32f);
      count = Label(14, UiStyle.Hover, true, 262, 500f, 70, 24f,
        TextAlignmentOptions.MidlineLeft);
      why = Label(12, UiStyle.Muted, false, 336, 500f, 162f, 24f,
        TextAlignmentOptions.MidlineLeft);
      // Transmog puts the picked looks on.
      apply = PlateButton.Create(page, "Transmog", new Vector2(130, 34), Apply, 14f);
      apply.Eased = true;
      At((RectTransform)apply.transform, 506f, 495f, 130, 34);
      // Enabled only while Refusal finds no reason, the same check that fills the text beside it.
      apply.Interactable = () => Refusal() == null;

      empty = Label(14, UiStyle.Muted, false, X, SearchY, 612, 24f, TextAlignmentOptions.Center);
      empty.text = "Wear something to change its look.";
    }

    /// <summary>
    /// Taking the page off the screen must undo the preview and release the game's keys.
    /// </summary>
    private void OnDisable() { Leave(); }

    // Drop what was being chosen and stop blocking the game's keys, for when the player goes
    // back to the inventory or walks away, which takes the page off the screen.
    public void Leave() {
      if (pending.Count > 0) {
        pending.Clear();
        shownSig = null;
      }
      // Clearing wornSig stops the next WearPicks from restoring a second time.
      if (wornSig.Length > 0) { Restore(Player.m_localPlayer); wornSig = ""; }
      if (searchBlocks) { searchBlocks = false; Jotunn.Managers.GUIManager.BlockInput(false); }
      // Clearing the text fires onValueChanged, which also clears shownSig.
      if (search != null && search.text.Length > 0) search.text = "";
    }

    /// <summary>
    /// Rebuilds the character's visuals from what it really has equipped. A failure is logged so
    /// the page keeps running.
    /// </summary>
    static void Restore(Player p) {
      if (p == null) return;
      try { mSetupVis?.Invoke(p, new object[] { p.GetComponent<VisEquipment>(), false }); }
      catch (Exception e) { Plugin.Log.LogWarning("Appearance: " + e.Message); }
    }

    // Shows the picked looks on the character until they are applied, and puts the character's
    // own look back whenever the picks change.
    private void WearPicks(Player p) {
      // One "key>value," entry per pick. When the set changes, the old preview comes off before
      // the new one goes on, so a dropped pick leaves no trace.
      var sig = new StringBuilder();
      foreach (var kv in pending) sig.Append(kv.Key.GetHashCode()).Append('>').Append(kv.Value.GetHashCode()).Append(',');
      var s = sig.ToString();
      if (s != wornSig) {
        if (wornSig.Length > 0) Restore(p);
        wornSig = s;
      }
      if (pending.Count == 0) return;
      var vis = p.GetComponent<VisEquipment>();
      if (vis == null) return;
      foreach (var kv in pending) Wear(p, vis, kv.Key, kv.Value);
    }

    // The visual slots take the look's prefab hash; 0 hides the piece.
    static void Wear(Player p, VisEquipment vis, ItemDrop.ItemData item, ItemDrop.ItemData look) {
      var none = ReferenceEquals(look, Api.Looks.HiddenLook);
      // Hidden gives an empty prefab and hash 0. A look without a drop prefab gives null and is
      // skipped, so the piece keeps what it shows.
      var prefab = none ? "" : (look.m_dropPrefab != null ? look.m_dropPrefab.name : null);
      if (prefab == null) return;
      var hash = none ? 0 : prefab.GetStableHashCode();
      switch (item.m_shared.m_itemType) {
        case ItemDrop.ItemData.ItemType.Helmet: vis.SetHelmetItem(hash); break;
        case ItemDrop.ItemData.ItemType.Chest: vis.SetChestItem(hash); break;
        case ItemDrop.ItemData.ItemType.Legs: vis.SetLegItem(hash); break;
        case ItemDrop.ItemData.ItemType.Shoulder: vis.SetShoulderItem(hash, none ? 0 : look.m_variant, item.m_quality); break;
        case ItemDrop.ItemData.ItemType.Utility: vis.SetUtilityItem(hash); break;
        // The trinket slot takes the prefab name, not its hash.
        case ItemDrop.ItemData.ItemType.Trinket: vis.SetTrinketItem(prefab); break;
        default: // a piece in hand wears the look's own mesh, in the hand it is held in
          // Hidden is never put on a piece in hand; CanHide keeps it out of their grid.
          if (!none) {
            if (ReferenceEquals(item, LeftHand(p))) vis.SetLeftItem(hash, look.m_variant, item.m_quality);
            else vis.SetRightItem(hash, item.m_quality);
          }
          break;
      }
    }

    private ItemDrop.ItemData TryOn(ItemDrop.ItemData item) {
      // Null for a null item or one with no pick; callers then fall back to the current look.
      return item != null && pending.TryGetValue(item, out var l) ? l : null;
    }

    // Worn armour pieces can be hidden; a piece in hand cannot.
    private static bool CanHide(ItemDrop.ItemData item) {
      switch (item.m_shared.m_itemType) {
        case ItemDrop.ItemData.ItemType.Helmet:
        case ItemDrop.ItemData.ItemType.Chest:
        case ItemDrop.ItemData.ItemType.Legs:
        case ItemDrop.ItemData.ItemType.Shoulder:
        case ItemDrop.ItemData.ItemType.Utility:
        case ItemDrop.ItemData.ItemType.Trinket:
          return true;
      }
      return false;
    }

    private static string Name(ItemDrop.ItemData look) =>
      ReferenceEquals(look, Api.Looks.HiddenLook) ? "Hidden" : Localization.instance.Localize(look.m_shared.m_name);

    private System.Collections.Generic.List<(ItemDrop.ItemData item, ItemDrop.ItemData look, bool hidden)> Picked() {
      var l = new System.Collections.Generic.List<(ItemDrop.ItemData, ItemDrop.ItemData, bool)>();
      // The third value is whether the piece may be hidden, not whether the pick is Hidden.
      foreach (var kv in pending) l.Add((kv.Key, kv.Value, CanHide(kv.Key)));
      return l;
    }

    // The reason the look will not go on as it stands, or null when it will.
    private string Refusal() {
      var p = Player.m_localPlayer;
      // With no player or no pick there is nothing to apply.
      if (p == null || pending.Count == 0) return "selectLook";
      foreach (var kv in pending) {
        // The first pick with a reason decides the message, in dictionary order.
        var why = Api.Looks.WhyNot(p, kv.Key, kv.Value, CanHide(kv.Key));
        if (why != null) return why;
      }
      // One rune per pick: three picks need three runes, so two runes give "noRune".
      return Api.Looks.Runes(p) >= pending.Count ? null : "noRune";
    }

    private static string Words(string key) {
      switch (key) {
        case "noRune": return "Needs a Rune of Guise for each look";
        case "already": return "Already wearing that look";
        case "lockedTip": return "A picked look isn't unlocked";
        case "selectLook": return "Pick a look";
        // An unknown key leaves the reason text blank.
        default: return "";
      }
    }

    private void Apply() {
      var p = Player.m_localPlayer;
      if (p == null) return;
      var applied = Api.Looks.Apply(p, Picked());
      // A refusal key comes back on failure, and the picks are kept for another try.
      if (applied != null) {
        p.Message(MessageHud.MessageType.Center, Words(applied));
        return;
      }
      // With no picks left, the next WearPicks sees an empty signature and restores the character
      // from its own equipment.
      pending.Clear();
      p.Message(MessageHud.MessageType.Center, "Look applied");
      shownSig = null;
    }

    private void ResetChosen() {
      var p = Player.m_localPlayer;
      if (p == null || chosen == null) return;
      // Drops the unapplied pick as well as the applied look, so the preview cannot put the old
      // pick back.
      pending.Remove(chosen);
      Api.Looks.Reset(p, chosen);
      shownSig = null;
    }
    private void Pick(ItemDrop.ItemData look) {
      var p = Player.m_localPlayer;
      if (p == null || chosen == null) return;
      // Picking the look it already wears drops the pick, so the piece goes back to wearing itself.
      if (Api.Looks.SameLook(Api.Looks.Current(p, chosen), look)) pending.Remove(chosen);
      else pending[chosen] = look; // a box: nothing changes until Transmog is pressed
      shownSig = null;
    }

    /// <summary>
    /// Called each frame while the page is up. The preview and key blocking follow every frame,
    /// while the lists are rescanned at most every 0.25 s unless shownSig was cleared.
    /// </summary>
    public void Tick(Player p) {
      WearPicks(p); // every frame
      // BlockInput is called only when focus changes, not every frame.
      if (search.isFocused != searchBlocks) { searchBlocks = search.isFocused; Jotunn.Managers.GUIManager.BlockInput(searchBlocks); }
      if (Time.unscaledTime < nextScan && shownSig != null) return;
      nextScan = Time.unscaledTime + 0.25f; // sheathed pieces change without an event

      worn.Clear();
      foreach (var it in p.GetInventory().GetEquippedItems()) if (Api.Looks.CanChange(it)) worn.Add(it);
      // A box belongs to a piece; one set aside for something no longer worn is put away, never put on.
      System.Collections.Generic.List<ItemDrop.ItemData> gone = null;
      // Keys are collected first because removing from the dictionary while enumerating it throws.
      foreach (var held in pending.Keys) { if (!worn.Contains(held)) (gone ?? (gone = new System.Collections.Generic.List<ItemDrop.ItemData>())).Add(held); }
      if (gone != null) foreach (var g in gone) pending.Remove(g);

      // The choice falls to the first worn piece, or to null when nothing is worn.
      if (chosen == null || !worn.Contains(chosen)) chosen = worn.Count > 0 ? worn[0] : null;
      int runes = Api.Looks.Runes(p);
      // The signature covers the rune count, the chosen piece, each piece's current look and the
      // picks. Draw runs only when one of them changes.
      var sb = new StringBuilder().Append(runes).Append('|').Append(chosen?.GetHashCode()).Append('|');
      foreach (var b in worn) sb.Append(b.GetHashCode()).Append(':').Append(Api.Looks.Current(p, b)?.m_shared.m_name).Append(',');
      foreach (var kv in pending) sb.Append(kv.Key.GetHashCode()).Append('>').Append(kv.Value.GetHashCode()).Append(',');
      var sig = sb.ToString();
      if (sig == shownSig) return;
      shownSig = sig;

      Draw(p, runes);
    }

    /// <summary>
    /// Rows and cells are pooled: created when needed, reused in order, and the extra ones are
    /// hidden rather than destroyed.
    /// </summary>
    private void Draw(Player p, int runes) {
      bool has = chosen != null;
      empty.gameObject.SetActive(!has);
      title.text = has ? Localization.instance.Localize(chosen.m_shared.m_name).ToUpperInvariant() : "";
      lookName.text = has ? "Look: " + Name(TryOn(chosen) ?? Api.Looks.Current(p, chosen)) : "";
      reset.gameObject.SetActive(has);
      runeIcon.sprite = Api.Looks.RuneIcon;
      runeIcon.enabled = runeIcon.sprite != null;
      count.text = pending.Count + " / " + runes;
      var why = Refusal();
      this.why.text = why != null ? Words(why) : "";

      for (int i = 0; i < worn.Count; i++) {
        var it = worn[i];
        while (rows.Count <= i) { var c = PovLookCell.Create(rowRoot, ListW, RowH - 6f); rows.Add(c); }
        var cell = rows[i];
        cell.gameObject.SetActive(true);
        ((RectTransform)cell.transform).anchoredPosition = new Vector2(0, -i * RowH);
        var look = TryOn(it) ?? Api.Looks.Current(p, it);
        cell.Show(it.GetIcon(), Localization.instance.Localize(it.m_shared.m_name), ReferenceEquals(it, chosen), pending.ContainsKey(it),
          () => { chosen = it; shownSig = null; },
          Localization.instance.Localize(it.m_shared.m_name), "Look: " + Name(look));
      }
      for (int i = worn.Count; i < rows.Count; i++) rows[i].gameObject.SetActive(false);

      // The hidden option first, then the unlocked looks, then the locked ones when they are shown.
      var q = search.text.Trim();
      var candidates = new System.Collections.Generic.List<ItemDrop.ItemData>();
      // A case-insensitive substring match on the shown name; Hidden matches against "Hidden". An
      // empty query keeps everything.
      bool Keep(ItemDrop.ItemData l) => q.Length == 0 || Name(l).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
      if (has) {
        // Hidden is offered only for armour pieces, always first.
        if (CanHide(chosen) && Keep(Api.Looks.HiddenLook)) candidates.Add(Api.Looks.HiddenLook);
        var looks = Api.Looks.Choices(chosen);
        bool all = PovBridge.ShowLockedLooks != null && PovBridge.ShowLockedLooks.Value;
        foreach (var l in looks) if (Api.Looks.IsOpen(l) && Keep(l)) candidates.Add(l);
        if (all)
          foreach (var l in looks) if (!Api.Looks.IsOpen(l) && Keep(l)) candidates.Add(l);
      }
      noLooks.text = has && candidates.Count == 0
        ? (q.Length > 0 ? "No looks match your search" : "No looks unlocked for this yet") : "";

      ItemDrop.ItemData shown;
      if (!has) shown = null;
      else shown = TryOn(chosen) ?? Api.Looks.Current(p, chosen);
      for (int i = 0; i < candidates.Count; i++) {
        var l = candidates[i];
        while (cells.Count <= i) cells.Add(PovLookCell.Create(cellContent, Cell, Cell));
        var cell = cells[i];
        cell.gameObject.SetActive(true);
        int col = i % Columns, rowI = i / Columns;
        ((RectTransform)cell.transform).anchoredPosition = new Vector2(col * (Cell + CellGap) + 2f, -(rowI * (Cell + CellGap) + 2f));
        bool none = ReferenceEquals(l, Api.Looks.HiddenLook);
        // Hidden and unlocked looks can be picked; a locked cell gets no click action.
        bool pickable = none || Api.Looks.IsOpen(l);
        cell.Locked = !pickable;
        cell.Show(none ? null : l.GetIcon(), none ? "Hidden" : null,
          Api.Looks.SameLook(shown, l), false, pickable ? new Action(() => Pick(l)) : null, Name(l),
          none ? "Don't show this piece on your character." : pickable ? "" : "Locked: not unlocked yet.");
      }
      for (int i = candidates.Count; i < cells.Count; i++) cells[i].gameObject.SetActive(false);
      // Tall enough for every row, so the grid scrolls down to the last one.
      cellContent.sizeDelta = new Vector2(0, ((candidates.Count + Columns - 1) / Columns) * (Cell + CellGap) + 4f);
    }
  }
}
