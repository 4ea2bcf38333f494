using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CydaDor
{
  /// <summary>
  /// A small list of commands that hangs off a button, for a controller.
  ///
  /// A controller has no right click to open an options menu with, so a menu button keeps its
  /// name and the commands open in a WindowB frame anchored to the button, one plate button per
  /// row, with Pad.Add steering between them; B shuts it again.
  /// </summary>
  internal static class PadOptions
  {
    private static RectTransform root;
    private static bool open;
    const float Width = 228f;

    public static bool Open { get { return open && root != null && root.gameObject.activeInHierarchy; } }

    // One row per command. Commands run after the menu closes, and never with it open.
    public static void Show(GameObject near, List<(string, Action)> items)
    {
      // Only one menu exists at a time; showing a new one destroys the old one.
      Close();
      if (items == null || items.Count == 0 || UiRoot.Instance == null) return;

      const float ph = 36f, pad = 14f;
      // Rows are 36 apart but 30 high, so the last row's 6 spare units are dropped. For example, 3
      // items: 108 - 6 + 28 = 130.
      var size = new Vector2(Width, items.Count * ph - 6f + pad * 2);

      root = UiUtil.NewRect("rhui_PadOptions", UiRoot.Instance.transform);
      root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
      // Top-left pivot, so position places the menu's top-left corner.
      root.pivot = new Vector2(0, 1);
      root.sizeDelta = size;

      var frame = UiUtil.NewRect("Frame", root);
      UiUtil.Stretch(frame);
      WindowB.Build(frame, size, false);

      for (int i = 0; i < items.Count; i++)
      {
        var (label, act) = items[i];
        // Closing first lets the command open another menu. Its exceptions are logged, not thrown.
        var b = PlateButton.Create(root, label, new Vector2(Width - 28f, 30f), () => { Close(); try { act(); } catch (Exception e) { Plugin.Log.LogWarning("Options: " + e.Message); } }, 13f);
        UiParts.Place(b.transform as RectTransform, new Vector2(0.5f, 1), new Vector2(0, -pad - i * ph), new Vector2(Width - 28f, 30f));
      }

      // Hang off the button's right edge, top-aligned, and keep it on screen.
      if (near != null && near.transform is RectTransform r)
      {
        var wc = new Vector3[4];
        r.GetWorldCorners(wc);
        root.position = new Vector3(wc[2].x + 8f, wc[2].y, root.position.z);
        var menuCorners = new Vector3[4];
        root.GetWorldCorners(menuCorners);
        float over = menuCorners[2].x - Screen.width;
        // On overflow, it moves left by the overflow, the button width, the menu width and 24,
        // which puts it to the left of the button.
        if (over > 0f) root.position -= new Vector3(over + (wc[2].x - wc[0].x) + 24f + (menuCorners[2].x - menuCorners[0].x), 0, 0);
        float under = -menuCorners[0].y;
        // If it runs off the bottom of the screen, it is raised 8 units above the bottom edge.
        if (under > 0f) root.position += new Vector3(0, under + 8, 0);
      }

      root.SetAsLastSibling();
      open = true;
      Pad.Add(root, () => Open, Close);
    }

    public static void Close()
    {
      open = false;
      // The menu is destroyed on close and built again by each Show.
      if (root != null) { UnityEngine.Object.Destroy(root.gameObject); root = null; }
    }
  }
}
