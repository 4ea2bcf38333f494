using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor {
  /// The compendium mod list: the mods section folds open and closed,
  /// and every mod's own description follows its name.
  /// Descriptions come from each mod's manifest.json beside its DLL,
  /// the same text its Thunderstore page shows.
  public static class CompendiumGuides {
    // The kit's gold and muted text colors
    private const string Gold = "#c9a96e";
    private const string Muted = "#8a8478";

    /// <summary>
    /// A reference to the dialog's private m_texts list.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> Texts =
      RhSafe.FieldRef<TextsDialog, List<TextsDialog.TextInfo>>("m_texts", "CydaDor\\Pages\\CompendiumGuides.cs", 21);

    // The header and the mod rows keep their TextInfo handles, so the
    // fold below can find their labels after UpdateTextsList has rebuilt
    // the list.
    private static TextsDialog.TextInfo header; // the Mods section header
    private static readonly List<TextsDialog.TextInfo> modInfos = new List<TextsDialog.TextInfo>();
    internal static TextsDialog.TextInfo ModsHeader => header;
    internal static bool IsMod(TextsDialog.TextInfo t) => modInfos.Contains(t);

    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    private static class AddGuides {
      private static void Postfix(TextsDialog __instance) {
        try {
          List<TextsDialog.TextInfo> texts = Texts(__instance);
          // Build runs before anything is added, so a failure there leaves the vanilla list as it
          // was.
          List<(string, string)> mods = Build();
          // The guides first, then the mods header and one row per mod
          foreach ((string t, string b) in CompendiumTutorials.Build()) {
            texts.Add(new TextsDialog.TextInfo(t, b));
          }
          // Each rebuild makes new header and row objects and replaces the old handles. IsMod and
          // ModsHeader always refer to the latest list.
          header = new TextsDialog.TextInfo("Mods",
            $"{mods.Count} mods are installed. Open the Mods list on the left to read what each one adds.");
          texts.Add(header);
          modInfos.Clear();
          foreach ((string t, string b) in mods) {
            TextsDialog.TextInfo row = new TextsDialog.TextInfo(t, b);
            modInfos.Add(row);
            texts.Add(row);
          }
          // One link handler per text area, however many times the list is rebuilt.
          if (__instance.m_textArea != null && __instance.m_textArea.GetComponent<GuideLinks>() == null) {
            __instance.m_textArea.gameObject.AddComponent<GuideLinks>();
          }
        } catch (Exception e) {
          Plugin.Log.LogWarning("Compendium guides: " + e.Message);
        }
      }
    }

    // Folds the mod rows under their header once the list is filled
    [HarmonyPatch(typeof(TextsDialog), "FillTextList")]
    private static class FoldRows {
      private static void Postfix(TextsDialog __instance) {
        try {
          // Without a built header row there is nothing to fold under, so the list keeps the
          // dialog's own layout.
          if (header == null || header.m_listElement == null) {
            return;
          }
          ModFold fold = __instance.m_listRoot.GetComponent<ModFold>() ??
            __instance.m_listRoot.gameObject.AddComponent<ModFold>();
          fold.Setup(__instance, Texts(__instance), header, modInfos);
        } catch (Exception e) {
          Plugin.Log.LogWarning("Compendium mods list: " + e.Message);
        }
      }
    }

    // Whether the mods section is unfolded. Starts closed.
    public static bool Open;

    private class ModFold : MonoBehaviour {
      private TextsDialog dlg;
      private List<TextsDialog.TextInfo> all;
      private TextsDialog.TextInfo head;
      private HashSet<TextsDialog.TextInfo> mods; // this section's rows
      private RectTransform arrow;
      /// <summary>
      /// The eased open amount, 0 shut and 1 open.
      /// </summary>
      private float openAmount;

      public void Setup(TextsDialog d, List<TextsDialog.TextInfo> texts, TextsDialog.TextInfo h,
        List<TextsDialog.TextInfo> m) {
        dlg = d;
        all = texts;
        head = h;
        // This is a copy, so clearing modInfos on the next rebuild does not change this fold's
        // rows.
        mods = new HashSet<TextsDialog.TextInfo>(m);
        // Starting at the target means a fresh setup shows the current state without animating.
        openAmount = Open ? 1 : 0;
        // An arrow at the header's right edge
        RectTransform hdr = (RectTransform) h.m_listElement.transform;
        Image a = UiUtil.NewImage("rhui_foldarrow", hdr, UiStyle.Selected);
        a.raycastTarget = false;
        a.sprite = ShapeArt.Arrow(10);
        arrow = a.rectTransform;
        arrow.anchorMin = arrow.anchorMax = new Vector2(1, .5f);
        arrow.pivot = new Vector2(.5f, .5f);
        arrow.sizeDelta = new Vector2(10, 10);
        arrow.anchoredPosition = new Vector2(-16, 0);
        // The header row is already a button: add the toggle to it
        h.m_listElement.GetComponent<Button>().onClick.AddListener(() => {
          // The click only flips the flag. LateUpdate eases toward it.
          Open = !Open;
        });
        // Indent this section's mod names to show which header owns them
        foreach (TextsDialog.TextInfo info in mods) {
          Transform nameT = info.m_listElement != null
            ? Utils.FindChild(info.m_listElement.transform, "name")
            : null;
          if (nameT == null) {
            continue;
          }
          ((RectTransform)nameT).offsetMin += new Vector2(18, 0);
          // Body face on the mod names
          nameT.gameObject.AddComponent<Fonts.BodyFace>();
          TMP_Text nameText = nameT.GetComponent<TMP_Text>();
          if (nameText != null && Fonts.Ready && Fonts.Body != null) {
            nameText.font = Fonts.Body;
          }
        }
        Layout();
      }

      private void LateUpdate() {
        if (dlg == null || all == null) {
          return;
        }
        float target = Open ? 1 : 0;
        // Frame-rate independent ease; once close enough it snaps to the
        // target and then leaves the layout alone.
        if (Mathf.Abs(openAmount - target) < 0.002f) {
          if (openAmount == target) {
            return;
          }
          openAmount = target;
        } else {
          openAmount = Mathf.Lerp(openAmount, target, Mathf.Clamp01(Time.unscaledDeltaTime * 11f));
        }
        Layout();
      }

      // Rows pack from the top of the list.
      private void Layout() {
        // For example, openAmount = 0.25 gives t ≈ 0.156, and 0.5 gives 0.5.
        float t = openAmount * openAmount * (3 - 2 * openAmount); // smoothstep: gentle at both ends
        // y grows more negative going down the list.
        float y = 0f; // next row's top edge, as an offset from the list top
        float step = dlg.m_spacing;
        // The arrow turns over as the section opens or shuts
        if (arrow != null) {
          // The arrow sits at -90 degrees shut and turns through 270 degrees to 180 open.
          arrow.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(-90, 180, t));
        }
        foreach (TextsDialog.TextInfo info in all) {
          if (info.m_listElement == null) {
            continue;
          }
          RectTransform rt = (RectTransform) info.m_listElement.transform;
          if (!mods.Contains(info)) {
            // Every other row takes a full step
            rt.anchoredPosition = new Vector2(0, y);
            y -= step;
            continue;
          }
          // Below t = 0.01 the mod rows are deactivated and take no space.
          bool vis = t > 0.01f;
          if (info.m_listElement.activeSelf != vis) {
            info.m_listElement.SetActive(vis);
          }
          if (!vis) {
            continue;
          }
          // Mod rows slide 10px into place as they open and back as
          // they fold; the opacity is the main motion.
          rt.anchoredPosition = new Vector2(0, y + (1f - t) * 10f);
          CanvasGroup cg = info.m_listElement.GetComponent<CanvasGroup>() ??
            info.m_listElement.AddComponent<CanvasGroup>();
          cg.alpha = t;
          // Half-faded rows do not take clicks until the fade is past 0.6.
          cg.blocksRaycasts = cg.interactable = t > 0.6f;
          // A partly open row takes part of a step. At t = 0.5 each mod row adds half the spacing.
          y -= step * t;
        }
        dlg.m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(BaseHeight(), -y));
      }

      // Our anchoring bypasses the dialog's own spacing pass, so short
      // closed lists never reach its base height. Floor the list height
      // on the privately-held base (cached; dialogs are reused).
      private float baseH = -1f;
      private float BaseHeight() {
        if (baseH < 0) {
          baseH = Traverse.Create(dlg).Field<float>("m_baseListSize").Value;
        }
        return baseH;
      }
    }

    /// <summary>
    /// JsonUtility fills public fields named like the JSON keys. Keys the file lacks stay null.
    /// </summary>
    [Serializable]
    private class Manifest {
      public string name;
      public string version_number;
      public string website_url;
      public string description;
    }

    // Builds one entry per installed mod, sorted by name.
    private static List<(string, string)> Build() {
      var items = new List<(string, string)>();
      var plugins = new List<PluginInfo>(Chainloader.PluginInfos.Values);
      plugins.Sort((a, b) => string.Compare(a.Metadata.Name, b.Metadata.Name, StringComparison.OrdinalIgnoreCase));
      foreach (PluginInfo info in plugins) {
        // Mods without a usable manifest description get this version-only line.
        string description = ModPage(info) ?? $"<color={Muted}>Version {info.Metadata.Version}. This mod came without a mod page.</color>";
        items.Add((info.Metadata.Name, description));
      }
      return items;
    }

    // The body below a mod's name: version, description, and a link to
    // its page when the manifest names one. Null when the manifest has
    // no description, so the mod keeps its placeholder line.
    private static string ModPage(PluginInfo info) {
      try {
        string dir = PackageDir(info.Location);
        if (dir == null) {
          return null;
        }
        string json = Path.Combine(dir, "manifest.json");
        // Invalid JSON throws here and is caught below, giving the placeholder line.
        Manifest m = File.Exists(json) ? JsonUtility.FromJson<Manifest>(File.ReadAllText(json)) : null;
        if (string.IsNullOrEmpty(m?.description)) {
          return null;
        }
        StringBuilder sb = new StringBuilder();
        sb.Append($"<color={Muted}>Version {info.Metadata.Version}</color>\n");
        if (!string.IsNullOrEmpty(m?.description)) {
          sb.Append("<i>").Append(Clean(m.description)).Append("</i>\n");
        }
        // Thunderstore page built from the package folder name
        // (author-package-version) when it parses that way
        string folder = Path.GetFileName(dir);
        // A folder "Author-Pack-1.0.0" yields the path "Author/Pack-1.0.0/". The bounds keep both
        // parts non-empty.
        int dash = folder.IndexOf('-');
        if (dash > 0 && dash < folder.Length - 1) {
          sb.Append("<link=\"https://thunderstore.io/c/valheim/p/" +
                    folder.Substring(0, dash) + "/" + folder.Substring(dash + 1) +
                    "/\"><u><color=#c9a96e>Mod page</color></u></link>\n");
        }
        // The manifest's own website, when it is a real page and not a
        // Discord invite
        if (!string.IsNullOrEmpty(m.website_url) && m.website_url.StartsWith("http") &&
            m.website_url.IndexOf("discord", StringComparison.OrdinalIgnoreCase) < 0) {
          sb.Append("<link=\"" + m.website_url + "\"><u><color=#c9a96e>Website</color></u></link>\n");
        }
        // Trim the trailing newline left by the last section
        return sb.ToString().TrimEnd();
      } catch (Exception e) {
        Plugin.Log.LogWarning("Mod page for " + info.Metadata.Name + ": " + e.Message);
        return null;
      }
    }

    // Climbs from the DLL's folder to the Thunderstore package folder
    // (the one holding manifest.json), so nested layouts still resolve;
    // null under a flat BepInEx/plugins install, which has no
    // description to offer.
    private static string PackageDir(string dll) {
      if (string.IsNullOrEmpty(dll)) {
        return null;
      }
      // The trailing separator is trimmed so the length test below compares like with like.
      string root = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/');
      string d = Path.GetDirectoryName(Path.GetFullPath(dll));
      // The climb stops before reaching the plugins root. A DLL in plugins/Author-Pack/sub checks
      // sub, then Author-Pack, and never plugins itself.
      while (d != null && d.Length > root.Length) {
        if (File.Exists(Path.Combine(d, "manifest.json"))) {
          return d;
        }
        d = Path.GetDirectoryName(d);
      }
      return null;
    }

    // Decodes common entity refs and turns "<" into a look-alike, so the
    // manifest text cannot open rich text tags.
    private static string Clean(string s) {
      // &lt; maps straight to the look-alike, and any raw "<" is replaced after decoding. A
      // decoded ">" cannot open a tag without one.
      s = (s ?? "").Replace("&nbsp;", " ").Replace("&amp;", "&").Replace("&quot;", "\"")
                   .Replace("&#39;", "'").Replace("&gt;", ">").Replace("&lt;", "‹");
      return Plain(s.Replace("<", "‹"));
    }

    // Replaces "$" with a full-width look-alike so the text shows as
    // written.
    private static string Plain(string s) => (s ?? "").Replace("$", "＄");

    // Opens http links clicked in the text area.
    internal class GuideLinks : MonoBehaviour, IPointerClickHandler {
      public void OnPointerClick(PointerEventData e) {
        TMP_Text txt = GetComponent<TMP_Text>();
        if (txt == null) {
          return;
        }
        int index = TMP_TextUtilities.FindIntersectingLink(txt, e.position, e.pressEventCamera);
        // FindIntersectingLink gives -1 when the pointer is over no link.
        if (index < 0 || index >= txt.textInfo.linkCount) {
          return;
        }
        string id = txt.textInfo.linkInfo[index].GetLinkID();
        // Link ids that are not http addresses are ignored.
        if (id.StartsWith("http")) {
          Application.OpenURL(id);
        }
      }
    }
  }
}
