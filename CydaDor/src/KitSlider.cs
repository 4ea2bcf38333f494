/*
 * Shows a styled slider that mirrors a second Slider, which the target delegate supplies each time
 * it is needed. Create builds the track, the left-anchored fill and the handle, then adds the
 * Slider, whose listener writes user changes into the target. LateUpdate reads the target's range,
 * whole-number mode, value and interactable state back each frame. The syncing flag keeps the
 * listener from echoing range updates back into the target. The target may return null, and both
 * directions then do nothing.
 */
using System;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// Custom slider with a gem handle
public class KitSlider : MonoBehaviour
{
    /// <summary>
    /// Invoked on each use rather than cached, so the mirrored slider can appear after creation.
    /// </summary>
    Func<Slider> target;
    Slider slider;
    /// <summary>
    /// Set by CleanLook, so that restyle runs at most once.
    /// </summary>
    bool cleaned;
    /// <summary>
    /// True only while LateUpdate copies min, max and whole-number mode. Those assignments can
    /// clamp the value and fire onValueChanged, and this flag stops that from being written into
    /// the target.
    /// </summary>
    bool syncing;

    void CleanLook()
    {
        cleaned = true;
        // track: a bare faint underline
        var track = transform.Find("Track")?.GetComponent<Image>();
        if (track != null)
        {
            var ki = track.GetComponent<KitImage>();
            if (ki != null) ki.enabled = false;
            track.sprite = null;
            track.color = new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.3f);
            track.rectTransform.sizeDelta = new Vector2(0, 2);
        }
        // The pattern match skips this step when no "Fill Area" child exists.
        if (transform.Find("Fill Area") is RectTransform fa)
            fa.sizeDelta = new Vector2(-8, 2);
        var handle = slider.handleRect != null ? slider.handleRect.GetComponent<Image>() : null;
        if (handle != null)
        {
            handle.sprite = Theme.CircleSprite;
            handle.color = Theme.Accent;
            handle.preserveAspect = true;
            slider.handleRect.sizeDelta = new Vector2(12, 0);
        }
    }

    public static KitSlider Create(RectTransform parent, Func<Slider> target)
    {
        var root = UiUtil.NewRect("Slider", parent);
        var k = root.gameObject.AddComponent<KitSlider>();
        k.target = target;

        var track = UiUtil.NewImage("Track", root, Color.white);
        track.raycastTarget = true;
        var tr = track.rectTransform;
        tr.anchorMin = new Vector2(0, 0.5f); tr.anchorMax = new Vector2(1, 0.5f);
        tr.sizeDelta = new Vector2(0, 12); tr.anchoredPosition = Vector2.zero;
        UiUtil.Look(track, KitDraw.Look.Well, Theme.BarBackSprite);

        // fill, left end anchored
        var fillArea = UiUtil.NewRect("Fill Area", root);
        fillArea.anchorMin = new Vector2(0, 0.5f); fillArea.anchorMax = new Vector2(1, 0.5f);
        // With stretched horizontal anchors, a width delta of -8 makes the fill area 8 narrower
        // than the root, 4 on each side.
        fillArea.sizeDelta = new Vector2(-8, 6);
        var fill = UiUtil.NewImage("Fill", fillArea, Theme.Accent);
        // The fill starts as a zero-width strip at the left edge, and the Slider moves its anchors
        // to show the value.
        fill.rectTransform.anchorMin = Vector2.zero; fill.rectTransform.anchorMax = new Vector2(0, 1);
        fill.rectTransform.sizeDelta = Vector2.zero;

        var handleArea = UiUtil.NewRect("Handle Area", root);
        UiUtil.Stretch(handleArea, 0);
        // Insets the handle's travel by 10 on each side, so at min or max the handle sits inside
        // the track ends.
        handleArea.offsetMin = new Vector2(10, 0); handleArea.offsetMax = new Vector2(-10, 0);
        var handle = UiUtil.NewImage("Handle", handleArea, Color.white);
        handle.raycastTarget = true;
        // Uses a gem texture built from Kit pixels at 200 pixels per unit when the kit is loaded;
        // otherwise the handle is a plain accent-coloured image.
        if (Kit.Loaded && Kit.GemPixels != null)
        {
            var tex = new Texture2D(Kit.GemW, Kit.GemH, TextureFormat.RGBA32, false);
            tex.name = "rhui";
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels(Kit.GemPixels); tex.Apply();
            handle.sprite = Sprite.Create(tex, new Rect(0, 0, Kit.GemW, Kit.GemH), new Vector2(.5f, .5f), 200f);
        }
        else handle.color = Theme.Accent;
        handle.rectTransform.sizeDelta = new Vector2(Kit.GemW / 2f, 0);
        handle.preserveAspect = true;

        var s = root.gameObject.AddComponent<Slider>();
        s.fillRect = fill.rectTransform;
        s.handleRect = handle.rectTransform;
        s.targetGraphic = handle;
        // Writes a user change into the target only when the target exists, no range sync is
        // running, and the values differ by more than 0.0001. For example, dragging from 0.5 to
        // 0.52 sets the target to 0.52.
        s.onValueChanged.AddListener(v =>
        {
            var game = k.target?.Invoke();
            if (game != null && !k.syncing && Mathf.Abs(game.value - v) > 0.0001f) game.value = v;
        });
        k.slider = s;
        return k;
    }

    /// <summary>
    /// Pulls the target's state each frame after Update. Range fields are assigned only when they
    /// differ, and the finally block clears syncing even if an assignment throws. If syncing stayed
    /// stuck on, drags would stop reaching the target.
    /// </summary>
    void LateUpdate()
    {
        var game = target?.Invoke();
        if (game == null) return;
        syncing = true;
        try
        {
            if (slider.minValue != game.minValue) slider.minValue = game.minValue;
            if (slider.maxValue != game.maxValue) slider.maxValue = game.maxValue;
            slider.wholeNumbers = game.wholeNumbers;
        }
        finally { syncing = false; }
        // While the left mouse button is held anywhere, the value is not pulled, so an ongoing
        // drag is not snapped back. SetValueWithoutNotify keeps this copy from firing the
        // listener.
        if (!Input.GetMouseButton(0) && Mathf.Abs(slider.value - game.value) > 0.0001f)
            slider.SetValueWithoutNotify(game.value);
        slider.interactable = game.interactable;
        if (UiStyle.Clean && !cleaned) CleanLook();
    }
}
