/*
 * Builds and animates a radial stats page: eight area stones on spokes around a medallion that
 * shows level, class, XP and three attributes, plus a scrolling panel of gauge tiles for the area
 * that is open. Create builds every element once. After that, Tick re-reads the sheet at most
 * twice a second and pushes the values into the texts and the XP target, while Update animates
 * every frame. The field open holds the area that was asked for and shown holds the one on screen;
 * Update fades the medallion and the panel in turn and calls Commit to swap once both are out.
 * Panel tiles and headings are pooled and reused by index.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
  // the stats wheel: eight area stones around a level medallion, each opening a panel of gauges
  public class PovStatsWheel : MonoBehaviour
  {
    /// <summary>
    /// The medallion ease value the spokes were last drawn at; -1 lies outside 0..1, so the first
    /// Update always draws them.
    /// </summary>
    private float spokesAt = -1f;
    /// <summary>
    /// Filled by index from data.Attrs in Tick, matching the STR, DEX, INT labels built in Build.
    /// </summary>
    private readonly TMPro.TMP_Text[] attrValues = new TMPro.TMP_Text[3];
    /// <summary>
    /// These names are also the keys of stones and of the sheet's Areas map; index i pairs with
    /// AreaIcons[i] and with slot i of the layout in Build.
    /// </summary>
    private static readonly string[] Areas =
      { "Progress", "Vitals", "Offense", "Defence", "Resist", "Minions", "Utility", "Build" };
    private static readonly string[] AreaIcons =
      { "Tome", "Heart", "Axe", "Chest", "Ring", "Head", "Belt", "Hammer" };
    private readonly List<Image> spokes = new List<Image>();
    private readonly List<Vector2> spokeEnds = new List<Vector2>();
    private readonly Dictionary<string, PovStone> stones = new Dictionary<string, PovStone>();
    /// <summary>
    /// Pools grown by Tile and Head; FillPanel reuses entries by index and deactivates the surplus.
    /// </summary>
    private readonly List<PovStatTile> tiles = new List<PovStatTile>();
    private readonly List<TMP_Text> heads = new List<TMP_Text>();
    private const float StoneSide = 78f;
    /// <summary>
    /// Two tile columns plus a gap take 172 + 8 + 172 = 352 of the 360 panel width; MedalR is the
    /// medallion radius, so its box is 236 across.
    /// </summary>
    private const float PanelW = 360f, TileW = 172f, TileH = 56f, TileGap = 8f, MedalR = 118f;
    /// <summary>
    /// Step moves a fade level at dt / InTime going in and dt / OutTime going out, so exits are
    /// faster than entries.
    /// </summary>
    private const float InTime = 0.24f, OutTime = 0.1f;
    private RectTransform hostRect, medal, panel, content, statsHost;
    private Vector2 centre;
    /// <summary>
    /// medalAmt and panelAmt are the raw 0..1 fade levels; xpFill eases toward xpTarget; panelY is
    /// the panel's resting height for its slide.
    /// </summary>
    private float panelH, nextRead, medalAmt, panelAmt, xpFill, xpTarget, panelY;
    /// <summary>
    /// null means the medallion is wanted or shown; while open and shown differ, Update is
    /// mid-swap.
    /// </summary>
    private string open, shown;
    /// <summary>
    /// When set, the next FillPanel staggers the tile reveals, then clears it so the half-second
    /// refreshes don't replay the animation.
    /// </summary>
    private bool reveal;
    private CanvasGroup medalFade, panelFade;
    private PovSheet data;
    private HeaderLine panelTitle;
    private TMP_Text levelText, classText, xpText, pointsText;
    private Image xpArc;

    /// <summary>
    /// centre.y is measured down from the page top, halfway to top + h - 14; for example, w 800,
    /// top 40 and h 600 give centre (400, 313).
    /// </summary>
    public static PovStatsWheel Create(RectTransform page, float w, float top, float h,
      RectTransform sheetHost)
    {
      var wheel = page.gameObject.AddComponent<PovStatsWheel>();
      wheel.hostRect = page; wheel.statsHost = sheetHost;
      wheel.centre = new Vector2(w / 2f, (top + h - 14f) / 2f);
      // the panel viewport keeps the footer clear
      wheel.panelH = h - top - 22f;
      wheel.Build();
      return wheel;
    }

    /// <summary>
    /// Places r by its centre at (x, y), measured right and down from the parent's top-left corner,
    /// hence the negated y.
    /// </summary>
    private static void At(RectTransform r, float x, float y, float w, float h)
    {
      r.pivot = new Vector2(0.5f, 0.5f);
      r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
      r.sizeDelta = new Vector2(w, h); r.anchoredPosition = new Vector2(x, -y);
    }

    /// <summary>
    /// Unlike At, this positions the label from the parent's centre with y pointing up; the label
    /// is single-line, centred and not clickable.
    /// </summary>
    private TMP_Text Text(RectTransform parent, int size, Color c, bool heading,
      float x, float y, float w, float h)
    {
      var t = UiUtil.NewText("Text", parent, size, c, TextAnchor.MiddleCenter, Vector2.zero, heading);
      t.alignment = TextAlignmentOptions.Center; t.raycastTarget = false;
      t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
      var r = t.rectTransform;
      r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
      r.sizeDelta = new Vector2(w, h); r.anchoredPosition = new Vector2(x, y);
      return t;
    }

    private void Build()
    {
      var frame = HexArt.Get(StoneSide, false);
      var rim = HexArt.GoldRim(StoneSide);
      var glow = HexArt.Glow(StoneSide, 9f);
      // one column stack each side: posts either outer corner's height, the middle row its own
      float[] ys = { -171f, -57f, 57f, 171f };
      float[] xs = { 234f, 275f, 275f, 234f };
      for (int i = 0; i < Areas.Length; i++)
      {
        // Index j picks from ys and xs, so stones i and i + 4 mirror each other across the centre.
        bool left = i < 4; int j = left ? i : i - 4;
        // Each side gets a column of four stones stacked
        // vertically, with the outer pair 234 out and the middle pair 275 out. For example, stone
        // 0 lands at centre + (-234, -171), which is up and to the left.
        var end = centre + new Vector2(left ? -xs[j] : xs[j], ys[j]);
        var spoke = UiUtil.NewImage("Spoke", hostRect, new Color(
          ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0.45f));
        spoke.raycastTarget = false;
        var d = end - centre;
        // The spoke is a 1-unit bar centred on the midpoint and as long as the distance; the angle
        // is negated because y runs downward in these coordinates.
        At(spoke.rectTransform, (end.x + centre.x) / 2f, (end.y + centre.y) / 2f, d.magnitude, 1f);
        spoke.rectTransform.localRotation = Quaternion.Euler(0f, 0f,
          -Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        spokes.Add(spoke); spokeEnds.Add(end);
        var host = UiUtil.NewRect("Stone " + Areas[i], hostRect);
        At(host, end.x, end.y, StoneSide, StoneSide);
        // A fresh copy on each pass, so each stone's click closure toggles its own area rather
        // than reading the shared loop index.
        var area = Areas[i];
        var stone = host.gameObject.AddComponent<PovStone>();
        stone.Init(frame, rim, glow, ShapeArt.SlotIcon(AreaIcons[i], 30f, 0.62f),
          area.ToUpperInvariant(), () => Toggle(area), "slot_" + AreaIcons[i]);
        stones[area] = stone;
      }

      // the medallion: a dark disc, the XP track and its fill, and a rim that follows the theme
      // the XP band: track stroke centred on the disc's rim, fill bright from the top clockwise
      medal = UiUtil.NewRect("Medallion", hostRect);
      At(medal, centre.x, centre.y, 2f * MedalR, 2f * MedalR);
      // The fade group doesn't block raycasts, so the medallion never catches clicks even while it
      // is faded in.
      medalFade = medal.gameObject.AddComponent<CanvasGroup>(); medalFade.blocksRaycasts = false;
      var disc = UiUtil.NewImage("Disc", medal, Color.white);
      disc.raycastTarget = false;
      disc.sprite = ShapeArt.RadialDisc(2f * MedalR, new Color(0.09f, 0.09f, 0.105f),
        new Color(0.035f, 0.035f, 0.04f));
      UiUtil.Stretch(disc.rectTransform, 0f);
      var trackRing = UiUtil.NewImage("XP track", medal, new Color(UiStyle.Rest.r,
        UiStyle.Rest.g, UiStyle.Rest.b, 0.16f));
      trackRing.raycastTarget = false;
      trackRing.sprite = ShapeArt.Ring(2f * MedalR, 5f, false);
      UiUtil.Stretch(trackRing.rectTransform, 0f);
      xpArc = UiUtil.NewImage("XP", medal, Color.white);
      xpArc.raycastTarget = false;
      xpArc.sprite = ShapeArt.Ring(2f * MedalR, 5f, true);
      UiUtil.Stretch(xpArc.rectTransform, 0f);
      xpArc.type = Image.Type.Filled; xpArc.fillMethod = Image.FillMethod.Radial360;
      // The radial fill starts at the top origin and runs clockwise, so a fillAmount of 0.25
      // lights the top-right quarter.
      xpArc.fillOrigin = 2; xpArc.fillClockwise = true;
      var ringRim = UiUtil.NewImage("Ring border", medal, Color.white);
      ringRim.raycastTarget = false;
      var rimRect = ringRim.rectTransform;
      rimRect.pivot = rimRect.anchorMin = rimRect.anchorMax = new Vector2(0.5f, 0.5f);
      // The rim box is 7 units larger in radius than the disc (250 across), so the border sits
      // just outside the XP band.
      rimRect.sizeDelta = Vector2.one * (MedalR + 7f) * 2f;
      rimRect.anchoredPosition = Vector2.zero;
      ThemeSwap.Add(ringRim.gameObject, on =>
      {
        ringRim.sprite = on ? PovTheme.RingRim(2f * (MedalR + 7f))
          : ShapeArt.Ring(2f * (MedalR + 7f), 2f, true);
        ringRim.color = on ? PovTheme.SlotFrame : Color.white;
      });
      Text(medal, 11, UiStyle.Muted, true, 0f, 78f, 140f, 16f).text = "LEVEL";
      levelText = Text(medal, 52, UiStyle.Hover, true, 0f, 40f, 170f, 60f);
      classText = Text(medal, 14, UiStyle.Rest, true, 0f, 0f, 190f, 20f);
      xpText = Text(medal, 12, UiStyle.Muted, false, 0f, -21f, 190f, 16f);
      pointsText = Text(medal, 12, UiStyle.Hover, false, 0f, -39f, 190f, 16f);
      // attribute trio below the XP/points copy
      var attrLabels = new[] { "STR", "DEX", "INT" };
      for (int i = 0; i < 3; i++)
      {
        float ax = (i - 1) * 56f;
        attrValues[i] = Text(medal, 18, UiStyle.Hover, true, ax, -66f, 50f, 22f);
        Text(medal, 10, UiStyle.Muted, true, ax, -84f, 50f, 14f).text = attrLabels[i];
      }
      // the open panel: a header, a back button and the gauges
      panel = UiUtil.NewRect("Gauges", hostRect);
      At(panel, centre.x, centre.y, PanelW, panelH);
      panelFade = panel.gameObject.AddComponent<CanvasGroup>();
      // Captured after At, so Update can slide the panel up to 10 units below this height and
      // back.
      panelY = panel.anchoredPosition.y;
      panelTitle = HeaderLine.Create(panel, PanelW - 90f, 12f, 0f, 30f);
      var titleRect = (RectTransform)panelTitle.transform;
      titleRect.pivot = new Vector2(0f, 1f);
      titleRect.anchorMin = titleRect.anchorMax
        = new Vector2(0f, 1f);
      titleRect.anchoredPosition = new Vector2(0f, -2f);
      titleRect.sizeDelta = new Vector2(PanelW - 90f, 20f);
      // back closes the gauges
      var back = PlateButton.Create(panel, "Back", new Vector2(70f, 26f), () => Toggle(open),
        12f, null, default(Vector2), 0f);
      back.Eased = true;
      var backRect = (RectTransform)back.transform;
      backRect.pivot = backRect.anchorMin = backRect.anchorMax = new Vector2(1f, 1f);
      backRect.anchoredPosition = Vector2.zero;
      // the body: a scroll view, a content strip inside it scrolling only when the gauges outgrow
      // the panel - the same scrollbar look everywhere
      var view = UiUtil.NewRect("View", panel);
      view.pivot = new Vector2(0f, 1f);
      view.anchorMin = view.anchorMax
        = new Vector2(0f, 1f);
      view.anchoredPosition = new Vector2(0f, -34f);
      view.sizeDelta = new Vector2(PanelW, panelH - 34f);
      var viewImg = view.gameObject.AddComponent<Image>();
      viewImg.color = Color.clear; viewImg.raycastTarget = true;
      view.gameObject.AddComponent<RectMask2D>();
      var scroll = view.gameObject.AddComponent<ScrollRect>();
      content = UiUtil.NewRect("Content", view);
      // Content spans the view's width and hangs from its top; FillPanel sets the height, and that
      // height drives the scroll range.
      content.anchorMin = new Vector2(0f, 1f);
      content.anchorMax = new Vector2(1f, 1f);
      content.pivot = new Vector2(0.5f, 1f);
      content.offsetMin = content.offsetMax = Vector2.zero;
      scroll.content = content; scroll.viewport = view;
      scroll.horizontal = false;
      scroll.movementType = ScrollRect.MovementType.Clamped;
      scroll.scrollSensitivity = 30f;
      SmoothScroll.On(scroll);

      // Commit activates the panel only when an area is shown.
      panel.gameObject.SetActive(false);

      Intro();
    }

    /// <summary>
    /// If OnEnable runs before Build, medal is still null and Intro returns early, which is why
    /// Build calls Intro itself at its end.
    /// </summary>
    private void OnEnable() => Intro();

    // the stones appear one after another, the medallion and the XP fill start over
    private void Intro()
    {
      if (medal == null) return;
      float now = Time.unscaledTime;
      for (int i = 0; i < Areas.Length; i++)
        stones[Areas[i]].Appear(now + i * 0.035f);
      // nextRead set to 0 makes the next Tick read at once.
      medalAmt = panelAmt = xpFill = 0f; reveal = true; nextRead = 0f;
    }

    /// <summary>
    /// Picking the open area again closes it. An area without rows is never opened, which also
    /// covers clicks before the first Tick has read any data.
    /// </summary>
    private void Toggle(string area)
    {
      string next = open == area ? null : area;
      if (next != null && !HasRows(next)) return;
      open = next;
      foreach (var kv in stones) kv.Value.Selected = kv.Key == open;
    }

    // one leg of the small state machine: medallion and its panel fade in and out, the panel and
    // the medallion swapping through a brief empty window
    private static float Step(float v, bool on, float dt)
    {
      // Opening at a dt of 0.016 adds about 0.067 per frame, so a full fade-in takes about 15
      // frames and a fade-out about 7.
      return Mathf.MoveTowards(v, on ? 1f : 0f, dt / (on ? InTime : OutTime));
    }

    private void Update()
    {
      if (medal == null) return;
      // The cap keeps a long hitch from jumping a fade or the XP sweep forward in one frame.
      float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
      // Opening from the medallion fades the medallion out, commits, then fades the panel in.
      // Switching areas fades the old panel out, commits, and fades the new one in. Closing fades
      // the panel out, commits null, and the medallion starts rising in the same frame.
      if (shown != open && panelAmt <= 0f && (open == null || medalAmt <= 0f)) Commit();
      bool switching = shown != open;
      // Each level rises only while the other is at zero, so the medallion and the panel are never
      // visible together.
      medalAmt = Step(medalAmt, open == null && panelAmt <= 0f, dt);
      panelAmt = Step(panelAmt, open != null && !switching && medalAmt <= 0f, dt);
      float me = PovEase.Smooth(medalAmt), pa = PovEase.Smooth(panelAmt);
      medalFade.alpha = me;
      medal.localScale = Vector3.one * Mathf.Lerp(0.94f, 1f, me);
      panelFade.alpha = pa;
      // At pa 0 the panel rests 10 units lower and rises into place as it fades in.
      panel.anchoredPosition = new Vector2(panel.anchoredPosition.x, panelY - 10f * (1f - pa));
      // Spokes are rebuilt only when the eased value changes, so a resting wheel skips the work.
      if (!Mathf.Approximately(me, spokesAt))
      {
        spokesAt = me;
        DrawSpokes(me);
      }
      // Each frame closes 1 - e^(-7 dt) of the gap, about 29.5% at the 0.05 s cap, which keeps the
      // speed independent of frame rate.
      xpFill = Mathf.Lerp(xpFill, xpTarget, 1f - Mathf.Exp(-dt * 7f));
      xpArc.fillAmount = xpFill;
    }

    // a new open target reaches view (or nothing), whichever the swap was
    private void Commit()
    {
      shown = open;
      panel.gameObject.SetActive(shown != null);
      if (shown == null) return;
      panelTitle.Set(shown);
      // Each newly shown area starts scrolled to the top, and its tiles reveal in sequence.
      content.anchoredPosition = Vector2.zero;
      reveal = true;
      FillPanel();
    }

    // the eight gold spokes, drawn outward with the medallion's scale, all of it back in on close
    private void DrawSpokes(float amount)
    {
      // At amount a, each spoke spans from the centre to a of the way out, so its midpoint lies at
      // a/2. For a 0.5 on a 300-unit spoke, the bar is 150 long and centred 75 out.
      for (int i = 0; i < spokes.Count; i++)
      {
        var spoke = spokes[i];
        spoke.enabled = amount > 0f;
        var end = Vector2.Lerp(centre, spokeEnds[i], amount / 2f);
        spoke.rectTransform.anchoredPosition = new Vector2(end.x, -end.y);
        spoke.rectTransform.sizeDelta = new Vector2((spokeEnds[i] - centre).magnitude * amount, 1f);
      }
    }

    // a stone only opens onto something: an area with at least one row
    private bool HasRows(string area)
    {
      List<PovSection> secs;
      // data is null until the first Tick, so no area counts as having rows before then.
      if (data == null || !data.Areas.TryGetValue(area, out secs)) return false;
      foreach (var s in secs) if (s.Rows.Count > 0) return true;
      return false;
    }

    // the reads - twice a second
    public void Tick(Player p)
    {
      // At most one read per half second of unscaled time, however often Tick is called.
      if (Time.unscaledTime < nextRead) return;
      nextRead = Time.unscaledTime + 0.5f;
      data = PovSheet.Read(p, statsHost);
      foreach (var kv in stones) kv.Value.Usable = HasRows(kv.Key);
      levelText.text = data.Level.ToString();
      classText.text = data.Class;
      // XP is floored and the target ceiled, so 1234.6 of 2000.2 reads "1234 / 2001 XP"; a Next of
      // 0 or less blanks the line.
      xpText.text = data.Next > 0f
        ? string.Format("{0} / {1} XP", Mathf.FloorToInt(data.Xp), Mathf.CeilToInt(data.Next)) : "";
      // The arc ratio is clamped to 0..1; 1234.6 / 2000.2 gives about 0.617, and a missing next
      // level empties the arc.
      xpTarget = data.Next > 0f ? Mathf.Clamp01(data.Xp / data.Next) : 0f;
      // Free 1 reads "1 point to spend" and Free 3 reads "3 points to spend"; the spent total
      // shows only when no points are free.
      pointsText.text = data.Free > 0 ? data.Free + (data.Free == 1 ? " point to spend" : " points to spend")
        : data.Spent + " points spent";
      for (int i = 0; i < 3; i++) attrValues[i].text = data.Attrs[i];
      // Refreshes only a steady panel; mid-swap, Commit fills it when the swap lands. reveal is
      // false here, so the values update without replaying the reveal.
      if (shown != null && shown == open) FillPanel();
    }

    private void FillPanel()
    {
      // shown equals open on every call, so if the area has lost all its rows, Toggle(open) closes
      // it instead of drawing an empty panel.
      if (!HasRows(shown)) { Toggle(open); return; }
      // y is the running depth from the content top; n counts tiles across all sections and h
      // counts headings, and both index the pools.
      float y = 0f, now = Time.unscaledTime;
      int n = 0, h = 0;
      foreach (var sec in data.Areas[shown])
      {
        if (sec.Rows.Count == 0) continue;
        if (!string.IsNullOrEmpty(sec.Heading))
        {
          var hd = Head(h++);
          hd.text = sec.Heading.ToUpperInvariant();
          hd.rectTransform.anchoredPosition = new Vector2(2f, -y);
          y += 24f;
        }
        for (int k = 0; k < sec.Rows.Count; k++, n++)
        {
          var cell = Tile(n);
          // Even k sits at x 0 and odd k at x 180, each pair a row 64 lower; k restarts per
          // section, so every section begins in the left column.
          cell.Show(sec.Rows[k], new Vector2((k % 2) * (TileW + TileGap), -(y + (k / 2) * (TileH + TileGap))));
          // The delay grows 0.04 s per pair of tiles, capped at 0.32 s; for example, tile 5 waits
          // 0.08 s.
          if (reveal) cell.Reveal(now + Mathf.Min(n / 2, 8) * 0.04f);
        }
        // Rows are rounded up to pairs at 64 each, plus 6: three rows give 2 × 64 + 6 = 134.
        y += (sec.Rows.Count + 1) / 2 * (TileH + TileGap) + 6f;
      }
      for (int i = n; i < tiles.Count; i++) if (tiles[i].gameObject.activeSelf) tiles[i].gameObject.SetActive(false);
      for (int i = h; i < heads.Count; i++) if (heads[i].gameObject.activeSelf) heads[i].gameObject.SetActive(false);
      // The width stays 0 because the anchors already stretch the content to the view.
      content.sizeDelta = new Vector2(0f, y);
      reveal = false;
    }

    /// <summary>
    /// Creates headings until the pool holds index i and reactivates a hidden one; headings hang
    /// from the content's top-left corner.
    /// </summary>
    private TMP_Text Head(int i)
    {
      while (heads.Count <= i)
      {
        var hd = UiUtil.NewText("Heading", content, 11, ShapeArt.GoldBottom, TextAnchor.MiddleLeft,
          Vector2.zero, true);
        hd.alignment = TextAlignmentOptions.MidlineLeft; hd.characterSpacing = 10f; hd.raycastTarget = false;
        hd.textWrappingMode = TextWrappingModes.NoWrap;
        var r = hd.rectTransform;
        r.pivot = new Vector2(0f, 1f); r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
        r.sizeDelta = new Vector2(PanelW, 20f);
        heads.Add(hd);
      }
      if (!heads[i].gameObject.activeSelf) heads[i].gameObject.SetActive(true);
      return heads[i];
    }

    private PovStatTile Tile(int i)
    {
      while (tiles.Count <= i) tiles.Add(PovStatTile.Create(content, TileW, TileH));
      if (!tiles[i].gameObject.activeSelf) tiles[i].gameObject.SetActive(true);
      return tiles[i];
    }
  }

  // the curve for every Pov in/out: cubic in-out
  internal static class PovEase
  {
    /// <summary>
    /// Smoothstep 3t² - 2t³ on a clamped t, slow at both ends; for example, 0.25 maps to 0.15625
    /// and 0.5 stays 0.5.
    /// </summary>
    public static float Smooth(float t)
    {
      t = Mathf.Clamp01(t);
      return t * t * (3f - 2f * t);
    }

    // ease-out cubic - the page openings land with weight
    public static float Out(float t)
    {
      // Computes 1 - (1 - t)³, fast at the start and flat at the end; for example, 0.5 maps to
      // 0.875.
      t = 1f - Mathf.Clamp01(t);
      return 1f - t * t * t;
    }
  }
}
