using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>
/// Adds the <see cref="RhCompendium.Pages"/> to the game's texts dialog: each page
/// becomes an entry in the list, and when it is selected the dialog's own text
/// area hides while the registered page fills the same panel. No new Canvas is
/// created and nothing reparents the text area under the game's canvas.
/// </summary>
public static class CompendiumPages
{
    // entry objects RhCompendium knows, by the game's text object
    private static readonly Dictionary<TextsDialog.TextInfo, RhCompendium.Page> entries =
        new Dictionary<TextsDialog.TextInfo, RhCompendium.Page>();

    // lazily built content rect per page, placed beside the game's text area
    private static readonly Dictionary<RhCompendium.Page, RectTransform> areas =
        new Dictionary<RhCompendium.Page, RectTransform>();

    private static readonly MethodInfo showText =
        AccessTools.Method(typeof(TextsDialog), "ShowText", new[] { typeof(TextsDialog.TextInfo) });

    /// <summary>Open the texts dialog on a registered page, opening the inventory
    /// first if it is not visible.</summary>
    public static bool Open(string title)
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || Player.m_localPlayer == null)
            return false;
        if (StripPages.OpenCompendium(title))
            return true;
        if (!InventoryGui.IsVisible())
            gui.Show(null, 1);
        gui.OnOpenTexts();
        Plugin.Instance.StartCoroutine(SelectWhenReady(gui, title));
        return true;
    }

    private static void Open(TextsDialog dlg, RhCompendium.Page p)
    {
        ScrollRect scroll = dlg.m_textArea != null ? dlg.m_textArea.GetComponentInParent<ScrollRect>() : null;
        if (scroll == null)
            return;
        // The previous page is closed first so its Hide runs and its area is deactivated.
        if (shown != null && shown != p)
            Close();
        // Alpha and raycast flags hide the text area while leaving it active and in place.
        textGroup = scroll.GetComponent<CanvasGroup>() ?? scroll.gameObject.AddComponent<CanvasGroup>();
        textGroup.alpha = 0f;
        textGroup.blocksRaycasts = textGroup.interactable = false;
        RectTransform textRect = (RectTransform)scroll.transform;
        // A rect built under another parent, for example by ShowIn, is rebuilt here.
        if (!areas.TryGetValue(p, out RectTransform area) || area == null || area.parent != textRect.parent)
        {
            if (area != null)
                Destroy(area.gameObject);
            area = UiUtil.NewRect("rhui_cpage_" + p.Title, textRect.parent);
            area.anchorMin = textRect.anchorMin;
            area.anchorMax = textRect.anchorMax;
            area.pivot = textRect.pivot;
            area.anchoredPosition = textRect.anchoredPosition;
            area.sizeDelta = textRect.sizeDelta;
            area.gameObject.AddComponent<Ticker>();
            // own rect, kept out of any layout group of the parent
            area.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            areas[p] = area;
            // A failing Build is logged and the area stays registered, so it is not built again.
            try { p.Build?.Invoke(area); } catch (Exception e) { Plugin.Log.LogWarning($"Compendium page {p.Title}: {e.Message}"); }
        }
        area.gameObject.SetActive(true);
        shownScroll = scroll;
        // Fit reads shownDlg, so it must be set before the call.
        shownDlg = dlg;
        Fit(area, scroll);
        shown = p;
        try { p.Refresh?.Invoke(); } catch (Exception e) { Plugin.Log.LogWarning($"Compendium page {p.Title}: {e.Message}"); }
    }

    // places the content rect right of the list, up to the right edge of the
    // largest backing plate (or a fixed multiple of the list width without one)
    private static void Fit(RectTransform area, ScrollRect scroll)
    {
        ScrollRect listScroll = shownDlg != null && shownDlg.m_listRoot != null
            ? shownDlg.m_listRoot.GetComponentInParent<ScrollRect>() : null;
        if (listScroll == null)
            return;
        var corners = new Vector3[4];
        ((RectTransform)listScroll.transform).GetWorldCorners(corners);
        Vector2 listMin = corners[0], listMax = corners[2];
        RectTransform plate = FindPlate(shownDlg.transform);
        // The 24 and 64 offsets are in the dialog's units, so they are scaled to world space. At
        // scale 0.5 they become 12 and 32.
        float s = shownDlg.transform.lossyScale.x;
        float rightEdge;
        if (plate != null)
        {
            // the plate's right edge, less the list's inset from the plate's left edge
            plate.GetWorldCorners(corners);
            // The plate's right edge less the list's inset from the plate's left edge gives
            // matching margins. With the plate spanning 100 to 900 and the list starting at 130,
            // the inset is 30 and the right edge is 870.
            rightEdge = corners[2].x - (listMin.x - corners[0].x);
        }
        else
        {
            // Without a plate the area reaches 2.2 list widths past the list. A list from 100 to
            // 300 gives 300 + 200 × 2.2 = 740.
            rightEdge = listMax.x + (listMax.x - listMin.x) * 2.2f;
        }
        Vector2 areaMin = new Vector2(listMax.x + 24f * s, listMin.y + 64f * s);
        Vector2 areaMax = new Vector2(rightEdge, listMax.y);
        RectTransform parentRect = (RectTransform)area.parent;
        Vector2 p0 = parentRect.InverseTransformPoint(areaMin);
        Vector2 p1 = parentRect.InverseTransformPoint(areaMax);
        // A span under 50 local units on either axis leaves the previous size and position
        // untouched.
        if (p1.x - p0.x < 50f || p1.y - p0.y < 50f)
            return;
        // With centred anchors and pivot, anchoredPosition is the offset from the parent rect's
        // centre, so the midpoint of p0 and p1 is shifted by that centre.
        area.pivot = area.anchorMin = area.anchorMax = new Vector2(0.5f, 0.5f);
        area.sizeDelta = p1 - p0;
        area.anchoredPosition = (p0 + p1) / 2f - parentRect.rect.center;
    }

    // largest active "rhui_plate" rect inside the dialog
    private static RectTransform FindPlate(Transform root)
    {
        RectTransform best = null;
        float bestArea = 0f;
        foreach (RectTransform r in root.GetComponentsInChildren<RectTransform>(true))
        {
            // Inactive rects are collected too, then skipped. A zero-area plate is never chosen.
            if (r.name != "rhui_plate" || !r.gameObject.activeInHierarchy)
                continue;
            float a = r.rect.width * r.rect.height;
            // The strict comparison keeps the first plate when two have the same area.
            if (a > bestArea)
            {
                bestArea = a;
                best = r;
            }
        }
        return best;
    }

    /// <summary>Whether the text entry is one of the registered pages.</summary>
    internal static bool IsPage(TextsDialog.TextInfo t) => t != null && entries.ContainsKey(t);

    /// <summary>Show the page stretched over the given host rect instead of the
    /// texts dialog's text area.</summary>
    internal static void ShowIn(TextsDialog.TextInfo t, RectTransform host)
    {
        if (!entries.TryGetValue(t, out RhCompendium.Page p) || host == null)
            return;
        if (shown != null && shown != p)
            Close();
        if (!areas.TryGetValue(p, out RectTransform area) || area == null || area.parent != host)
        {
            // The old rect sits under another parent, so it is destroyed before building under
            // this host.
            if (area != null)
                Destroy(area.gameObject);
            area = UiUtil.NewRect("rhui_cpage_" + p.Title, host);
            UiUtil.Stretch(area, 0f);
            area.gameObject.AddComponent<Ticker>();
            areas[p] = area;
            try { p.Build?.Invoke(area); } catch (Exception e) { Plugin.Log.LogWarning($"Compendium page {p.Title}: {e.Message}"); }
        }
        area.gameObject.SetActive(true);
        // no fitting to the texts dialog here
        shownScroll = null;
        shownDlg = null;
        shown = p;
        try { p.Refresh?.Invoke(); } catch (Exception e) { Plugin.Log.LogWarning($"Compendium page {p.Title}: {e.Message}"); }
    }

    /// <summary>Hide the page currently shown.</summary>
    internal static void HideShown() => Close();

    private static void Destroy(UnityEngine.Object o) => UnityEngine.Object.Destroy(o);

    private static void Close()
    {
        if (shown != null)
        {
            if (areas.TryGetValue(shown, out RectTransform area) && area != null)
                area.gameObject.SetActive(false);
            // Hide failures are swallowed so the text area below is still restored.
            try { shown.Hide?.Invoke(); }
            catch (Exception e) { RhSafe.Swallowed(e); }
            shown = null;
        }
        // This runs even with no page shown, so the game's text is always made visible again.
        if (textGroup != null)
        {
            textGroup.alpha = 1f;
            textGroup.blocksRaycasts = textGroup.interactable = true;
        }
    }

    // waits up to 60 frames for the texts dialog, then selects the page by title
    private static IEnumerator SelectWhenReady(InventoryGui gui, string title)
    {
        for (int i = 0; i < 60 && (gui == null || gui.m_textsDialog == null || !gui.m_textsDialog.gameObject.activeInHierarchy); i++)
            yield return null;
        // One more frame lets UpdateTextsList fill the entries before the lookup. An unknown title
        // selects nothing.
        yield return null;
        if (gui == null || gui.m_textsDialog == null || !gui.m_textsDialog.gameObject.activeInHierarchy)
            yield break;
        foreach (var e in entries)
            if (e.Value.Title == title)
            {
                // Invoking ShowText also runs the Show postfix, which opens the page.
                try { showText?.Invoke(gui.m_textsDialog, new object[] { e.Key }); }
                catch (Exception x) { Plugin.Log.LogWarning("Compendium page open: " + (x.InnerException?.Message ?? x.Message)); }
                yield break;
            }
    }

    // UpdateTextsList rebuilds the list each time the books view opens
    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    private static class AddEntries
    {
        private static void Postfix(TextsDialog __instance)
        {
            try
            {
                // Each rebuild creates fresh TextInfo objects, so keys from the previous list are
                // dropped first.
                entries.Clear();
                if (!Plugin.Enabled.Value)
                    return;
                List<TextsDialog.TextInfo> texts = Texts(__instance);
                // our entries go just above the "Mods" entry, or at the end without it
                int marker = texts.FindIndex(t => t.m_topic == "Mods");
                foreach (RhCompendium.Page p in RhCompendium.Pages)
                {
                    // A page with no Available check is always listed.
                    if (p.Available != null && !p.Available())
                        continue;
                    var t = new TextsDialog.TextInfo(p.Title, "");
                    entries[t] = p;
                    if (marker >= 0)
                        texts.Insert(marker++, t);
                    else
                        texts.Add(t);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Compendium pages: " + e.Message);
            }
        }
    }

    // invoked by OnOpenTexts and by clicking an entry
    [HarmonyPatch(typeof(TextsDialog), "ShowText", typeof(TextsDialog.TextInfo))]
    private static class Show
    {
        private static void Postfix(TextsDialog __instance, TextsDialog.TextInfo text)
        {
            try
            {
                if (text != null && entries.TryGetValue(text, out RhCompendium.Page p))
                    Open(__instance, p);
                else
                    Close();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Compendium page: " + e.Message);
            }
        }
    }

    // the page belongs to the book: leaving the view hides it
    [HarmonyPatch(typeof(TextsDialog), "OnClose")]
    private static class Closed
    {
        private static void Postfix() => Close();
    }

    // refits and refreshes the shown page about twice a second
    private sealed class Ticker : MonoBehaviour
    {
        private float next;

        private void Update()
        {
            if (shown == null || Time.unscaledTime < next)
                return;
            // Unscaled time keeps the page refreshing while the game's time scale is zero.
            next = Time.unscaledTime + 0.5f;
            if (shownScroll != null)
                Fit((RectTransform)transform, shownScroll);
            try { shown.Refresh?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Compendium page {shown.Title}: {e.Message}"); }
        }
    }

    private static RhCompendium.Page shown;
    private static CanvasGroup textGroup;
    private static ScrollRect shownScroll;
    private static TextsDialog shownDlg;

    private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> Texts =
        RhSafe.FieldRef<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");
}
