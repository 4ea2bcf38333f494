using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>
/// A banner for the main menu that shows the Elden Ring combat build's status: a
/// status line, a button while a build can be started, and a bar while one runs.
/// The line and the build are read by reflection from the combat module, so this
/// panel never restates its state and the two cannot drift apart. The banner sits
/// above the changelog button and follows the main menu's fade.
/// </summary>
public class ErMenuStatus : MonoBehaviour
{
    static MethodInfo mLine, mRebuild, mFull;
    static PropertyInfo pCanBuild, pNeeds, pBusy, pProgress;
    static bool looked;

    /// <summary>
    /// Resolves the combat module's members once. The flag is set before the lookup so that a
    /// missing module is not searched for again on every poll. The result is true only when both
    /// MenuLine and Rebuild were found; the other members may stay null.
    /// </summary>
    static bool Look()
    {
        if (looked) return mLine != null && mRebuild != null;
        looked = true;
        var t = AccessTools.TypeByName("RuneheimSouls.ErBuild");
        if (t != null)
        {
            mLine = AccessTools.Method(t, "MenuLine");
            mRebuild = AccessTools.Method(t, "Rebuild");
            pCanBuild = AccessTools.Property(t, "CanBuild");
            pNeeds = AccessTools.Property(t, "NeedsBuild");
            pBusy = AccessTools.Property(t, "Busy");
            pProgress = AccessTools.Property(t, "Progress");
            // Hovering the banner shows the module's full status line.
            mFull = AccessTools.Method(t, "StatusLine");
        }
        return mLine != null && mRebuild != null;
    }

    /// <summary>
    /// A null property, a non-bool value or a getter that throws all read as false, so a module
    /// without CanBuild or Busy simply hides the button and the bar.
    /// </summary>
    static bool Get(PropertyInfo p)
    {
        try { return p != null && (bool)p.GetValue(null); } catch { return false; }
    }

    const float W = 480f, H = 214f, P = 18f;

    RectTransform root, body, frame;
    TMP_Text title, line, note, pct;
    PlateButton build;
    bool laidPov;
    float next;
    CanvasGroup fade;
    RectTransform changelog;

    // The bar is drawn rather than bound: one image filled to a fraction is enough to
    // say "this many percent".
    RectTransform barRoot;
    RectTransform shineClip, shine;
    Image barFill;
    float shown, stepAt;

    // The last progress value reported; the estimate trickles a little above it
    // until the next one lands.
    float lastStep = -1;
    const float ShineW = 60f;

    void Build()
    {
        root = UiUtil.NewRect("rhui_er_status", transform);
        root.anchorMin = root.anchorMax = Vector2.zero;
        root.pivot = new Vector2(0f, 0f);
        root.anchoredPosition = new Vector2(40f, 220f);
        root.sizeDelta = new Vector2(W, H);

        frame = UiUtil.NewRect("Frame", root);
        UiUtil.Stretch(frame);
        WindowB.Build(frame, new Vector2(W, H), false);

        // Stated in caps, tracked wide and ember-coloured, the way the headed pages
        // state their names: a plain line of body text is invisible on the dark.
        title = UiUtil.NewText("Title", root, 13,
            UiStyle.Hover, TextAnchor.UpperLeft, Vector2.zero, true);
        body = UiUtil.NewRect("Body", root);
        UiUtil.Stretch(body);
        RectTransform ttR = title.rectTransform;
        ttR.pivot = new Vector2(0f, 1f); ttR.anchorMin = ttR.anchorMax = new Vector2(0f, 1f);
        ttR.anchoredPosition = new Vector2(P, -18f);
        ttR.sizeDelta = new Vector2(W - P * 2f, P);
        title.text = "ELDEN RING COMBAT"; title.characterSpacing = 5f; title.textWrappingMode = TextWrappingModes.NoWrap;

        line = UiUtil.NewText("Status", body, 14,
            UiStyle.Rest, TextAnchor.MiddleLeft, Vector2.zero, true);
        line.fontStyle = FontStyles.UpperCase;
        line.characterSpacing = 2f;
        RectTransform lR = line.rectTransform;
        lR.pivot = new Vector2(0f, 1f); lR.anchorMin = lR.anchorMax = new Vector2(0f, 1f);
        lR.anchoredPosition = new Vector2(P, -40f);
        lR.sizeDelta = new Vector2(W - P * 2f, 28f);
        line.richText = true;
        line.textWrappingMode = TextWrappingModes.NoWrap;
        line.overflowMode = TextOverflowModes.Ellipsis;
        line.alignment = TextAlignmentOptions.CaplineLeft;
        line.raycastTarget = true;                     // it has to receive the hover

        // The line is short; the hover shows the full status.
        HoverTip.On(line.gameObject,
            () => "Elden Ring combat",
            () => { try { return (string)mFull?.Invoke(null, null) ?? ""; } catch { return ""; } });

        build = PlateButton.Create(body, "Build", new Vector2(96f, 28f), () =>
        {
            try { mRebuild.Invoke(null, null); }
            catch (Exception e) { Plugin.Log.LogWarning("Elden Ring build: " + e.Message); }
            // Clears the poll timer so the next Update reads the build's new state at once rather
            // than up to half a second later.
            next = 0;
        }, 13f);
        RectTransform bT = (RectTransform)build.transform;
        bT.pivot = new Vector2(0f, 1f); bT.anchorMin = bT.anchorMax = new Vector2(0f, 1f);
        bT.anchoredPosition = new Vector2(P, -72f);

        barRoot = UiUtil.NewRect("Progress", body);
        barRoot.anchorMin = barRoot.anchorMax = new Vector2(0f, 1f);
        barRoot.pivot = new Vector2(0f, 1f);
        barRoot.anchoredPosition = new Vector2(P, -81f);
        barRoot.sizeDelta = new Vector2(300f, 10f);
        var track = UiUtil.NewImage("Track", barRoot, Color.white);
        track.raycastTarget = false;
        UiUtil.Stretch(track.rectTransform);
        track.sprite = ShapeArt.RoundRect(300f, 10f, 5f, new Color(0, 0, 0, .7f), new Color(.05f, .05f, .06f, .7f));
        var edge = UiUtil.NewImage("Edge", barRoot, new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, .3f));
        edge.raycastTarget = false;
        UiUtil.Stretch(edge.rectTransform);
        edge.sprite = ShapeArt.RoundRectLine(300f, 10f, 5f, 1);
        barFill = UiUtil.NewImage("Fill", barRoot, UiStyle.Hover);
        barFill.raycastTarget = false;
        UiUtil.Stretch(barFill.rectTransform);
        barFill.sprite = ShapeArt.RoundRect(300f, 10f, 5f, Color.white, new Color(.72f, .72f, .72f, 1f));
        barFill.type = Image.Type.Filled; barFill.fillMethod = Image.FillMethod.Horizontal;
        barFill.fillOrigin = (int)Image.OriginHorizontal.Left; barFill.fillAmount = 0f;

        // A light band travels along the fill while the work runs, so the bar reads as
        // alive between steps; it rides clipped to the fill's extent.
        shineClip = UiUtil.NewRect("ShineClip", barRoot);
        // The clip has zero width at the bar's left edge and is 1 px shorter at top and bottom.
        // LateUpdate widens it to the filled width each frame, so the band never shows over the
        // empty track.
        shineClip.anchorMin = Vector2.zero; shineClip.anchorMax = new Vector2(0f, 1f);
        shineClip.pivot = new Vector2(0f, .5f); shineClip.offsetMin = new Vector2(0, 1);
        shineClip.offsetMax = new Vector2(0, -1);
        shineClip.gameObject.AddComponent<RectMask2D>();
        var sheen = UiUtil.NewImage("Shine", shineClip, new Color(1f, 1f, 1f, .55f));
        sheen.raycastTarget = false;
        shine = sheen.rectTransform;
        shine.pivot = new Vector2(0f, .5f); shine.anchorMin = shine.anchorMax = new Vector2(0f, .5f);
        shine.sizeDelta = new Vector2(ShineW, 10f);
        sheen.sprite = ShapeArt.Custom("rhui_bar_shine", ShineW, 10f, (x, y, pw, ph) =>
        {
            // Maps each pixel's centre across the width to -1..1 and fades alpha as (1 - d²)².
            // With pw = 60, pixel 29 gives d ≈ -0.02 and alpha ≈ 1, while pixel 0 gives d ≈ -0.98
            // and alpha ≈ 0.001.
            float d = (x + .5f) / pw * 2f - 1f;
            return new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d * d), 2f));
        }, true);

        pct = UiUtil.NewText("Percent", body, 13, UiStyle.Rest, TextAnchor.MiddleLeft, Vector2.zero, true);
        RectTransform pR = pct.rectTransform;
        pR.pivot = new Vector2(0f, 1f); pR.anchorMin = pR.anchorMax = new Vector2(0f, 1f);
        pR.anchoredPosition = new Vector2(330f, -75f);
        pR.sizeDelta = new Vector2(70f, 22f);
        // Hidden until Update sees the module busy.
        barRoot.gameObject.SetActive(false);
        pct.gameObject.SetActive(false);

        // What the build needs and what it does.
        note = UiUtil.NewText("Note", body, 11, UiStyle.Muted, TextAnchor.UpperLeft, Vector2.zero, true);
        note.fontStyle = FontStyles.UpperCase;
        note.characterSpacing = 1.5f;
        note.lineSpacing = 6f;
        RectTransform nR = note.rectTransform;
        nR.pivot = new Vector2(0f, 1f); nR.anchorMin = nR.anchorMax = new Vector2(0f, 1f);
        nR.anchoredPosition = new Vector2(P, -110f);
        nR.sizeDelta = new Vector2(W - P * 2f, 86f);
        note.textWrappingMode = TextWrappingModes.Normal;
        note.text = "Requires the Elden Ring base game on Steam.\n" +
            "Build makes Elden Ring's moves, animations and sounds from your own Elden Ring install, in the background: about a minute the first time, a few seconds after. Nothing from Elden Ring comes with the mod.";
    }

    void Dress()
    {
        // Under the Path of Valheim theme its own frame supplies the frame and the
        // title, so ours are hidden and the body is raised to sit inside it.
        bool pov = PovTheme.Active;
        // Re-lays out on a theme change, and also whenever the frame's visibility disagrees with
        // the theme. On the first call without the theme neither holds, and the layout from Build
        // already fits.
        if (pov != laidPov || frame.gameObject.activeSelf == pov)
        {
            laidPov = pov;
            frame.gameObject.SetActive(!pov);
            title.gameObject.SetActive(!pov);
            body.offsetMin = Vector2.zero;
            body.offsetMax = new Vector2(0f, pov ? 34f : 0f);
            root.sizeDelta = new Vector2(W, pov ? 140f : H);
        }
        PovMenuFrame.Ensure(root, "Elden Ring Combat");
    }

    void Place()
    {
        FejdStartup f = FejdStartup.instance;
        if (f == null) return;
        // The changelog button is searched for only until it is found, then kept. Only active
        // labels reading "changelog" (trimmed, any case) count.
        if (changelog == null)
        {
            foreach (TMP_Text t in f.GetComponentsInChildren<TMP_Text>(false))
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                if ((t.text ?? "").Trim().Equals("changelog", StringComparison.OrdinalIgnoreCase))
                {
                    // The button is the thing to track; the label inside it is only as big
                    // as its own text, so its edges would put the banner through the word.
                    var btn = t.GetComponentInParent<Button>();
                    changelog = btn != null ? (RectTransform)btn.transform : t.rectTransform;
                    break;
                }
            }
        }
        // Without the button or its screen corners, the banner keeps its last position, which is
        // initially the one set in Build.
        if (changelog == null || !UiUtil.ScreenCorners(changelog, out var a, out var c)) return;
        var parent = (RectTransform)root.parent;
        Vector2 bl = UiUtil.ScreenToLocal(parent, a), tr = UiUtil.ScreenToLocal(parent, c);
        bool pov = PovTheme.Active;
        // The left edge of the button and 12 px above its top, in parent space, made relative to
        // the parent's bottom-left because the root is anchored at (0, 0). The theme moves it a
        // further 34 px right and 26 px up.
        Vector2 want = new Vector2(bl.x + (pov ? 34f : 0f), tr.y + 12f + (pov ? 26f : 0f)) - parent.rect.min;
        // Moves only for a shift of more than 1 px, so small jitter in the converted corners does
        // not reposition the banner on every poll.
        if ((root.anchoredPosition - want).sqrMagnitude > 1f) root.anchoredPosition = want;
    }

    // The main menu's effective alpha: the product of the enabled canvas groups above
    // it, up to one that ignores its parents.
    static float MenuAlpha()
    {
        FejdStartup f = FejdStartup.instance;
        if (f == null || f.m_mainMenu == null) return 1f;
        float alpha = 1f;
        // For example, a group at 0.5 inside one at 0.8 gives 0.4. The walk stops at the first
        // enabled group that ignores its parents.
        for (Transform t = f.m_mainMenu.transform; t != null; t = t.parent)
        {
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled)
            {
                alpha *= group.alpha;
                if (group.ignoreParentGroups) break;
            }
        }
        return Mathf.Clamp01(alpha);
    }

    void LateUpdate()
    {
        // The main menu's own fade, applied to the banner so it dissolves in and out
        // with the menu rather than snapping.
        if (root != null && root.gameObject.activeSelf)
        {
            if (fade == null) fade = root.GetComponent<CanvasGroup>() ?? root.gameObject.AddComponent<CanvasGroup>();
            float a = MenuAlpha();
            if (Mathf.Abs(fade.alpha - a) > .001f) fade.alpha = a;
            // The click has to follow the pixels: a banner that kept receiving at zero
            // alpha ate the changelog button underneath it.
            fade.blocksRaycasts = a > .5f;
        }

        // LateUpdate runs every frame, while Update polls twice a second; the bar is animated here
        // only while it is shown.
        if (barRoot == null || !barRoot.gameObject.activeInHierarchy) return;
        float raw = 0f;
        try { raw = pProgress != null ? (float)pProgress.GetValue(null) : 0f; }
        catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Menus\\ErMenuStatus.cs", 165, "LateUpdate"); }
        // A new reported value restarts the trickle timer, so the estimate starts again from the
        // real number.
        if (!Mathf.Approximately(raw, lastStep)) { lastStep = raw; stepAt = Time.unscaledTime; }
        // Trickle only a fraction above the reported number, growing slowly with the
        // time since the last step, so a landed step closes the gap rather than the
        // bar running past it.
        float ease = Mathf.Min(0.13f, (Time.unscaledTime - stepAt) * 0.004f);
        float target = Mathf.Clamp01(raw + ease);
        // The bar only climbs, and at a limited speed, so it never jumps.
        shown = Mathf.MoveTowards(shown, Mathf.Max(shown, target), Time.unscaledDeltaTime * .5f);
        barFill.fillAmount = shown;
        // A slow pulse of the fill's colour says the work is still going on.
        float pulse = .85f + .15f * Mathf.Sin(Time.unscaledTime * 3f);
        Color c = UiStyle.Hover; barFill.color = new Color(c.r * pulse, c.g * pulse, c.b * pulse, c.a);
        float trackW = barRoot.rect.width;
        float fillW = trackW * shown;
        shineClip.sizeDelta = new Vector2(fillW, shineClip.sizeDelta.y);
        // The band crosses the filled part on a fixed period rather than speeding up
        // with the fill: a quick bar should not look like a busier one.
        float period = 1.6f; float sx = -ShineW + ((Time.unscaledTime % period) / period) * (fillW + ShineW);
        shine.anchoredPosition = new Vector2(sx, 0f);
        // Shows the animated value, not the raw one, so the number and the bar agree. The text is
        // set only when it changes.
        string pt = Mathf.RoundToInt(shown * 100f) + "%";
        if (pct.text != pt) pct.text = pt;
    }

    void Update()
    {
        // Look comes last, so reflection is tried only while the main menu is showing and the
        // plugin is enabled.
        bool on = FejdStartup.instance != null && FejdStartup.instance.m_mainMenu != null
            && FejdStartup.instance.m_mainMenu.activeInHierarchy
            && Plugin.Enabled.Value && Look();
        if (!on)
        {
            if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
            return;
        }
        if (root == null) Build();
        // The status is polled twice a second rather than every frame.
        if (Time.unscaledTime < next && root.gameObject.activeSelf) return;
        next = Time.unscaledTime + 0.5f;

        string text = "";
        try { text = (string)mLine.Invoke(null, null) ?? ""; } catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Menus\\ErMenuStatus.cs", 188, "Update"); }
        // An empty line, or one that failed to read, hides the whole banner.
        if (string.IsNullOrEmpty(text)) { root.gameObject.SetActive(false); return; }
        root.gameObject.SetActive(true);
        if (line.text != text) line.text = text;
        Dress();
        Place();
        if (Fonts.Ready && Fonts.Heading != null)
        {
            if (line.font != Fonts.Heading) line.font = Fonts.Heading;
            if (note.font != Fonts.Heading) note.font = Fonts.Heading;
        }
        line.color = UiStyle.Rest;
        note.color = UiStyle.Muted;

        // The button shows only when a build can start and none is running; the bar and percent
        // show only while one runs.
        bool can = Get(pCanBuild), busy = Get(pBusy);
        build.gameObject.SetActive(can && !busy);
        barRoot.gameObject.SetActive(busy);
        pct.gameObject.SetActive(busy);
        // The bar only climbs, so it is zeroed here for the next build to start from nothing.
        if (!busy) shown = 0f;
        build.Interactable = () => Get(pCanBuild);
        // Reads "Building" while busy, "Build" while the module needs one, and "Rebuild"
        // otherwise.
        build.SetText(busy ? "Building" : Get(pNeeds) ? "Build" : "Rebuild");
    }
}
