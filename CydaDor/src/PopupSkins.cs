using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// Skins the game's popup panels (message, map, build window): each registered
/// entry gets the rune plate, wells and outline while it is showing, driven
/// from the window state.
public class PopupSkins : MonoBehaviour
{
	public class Entry
	{
		public string Key;
		public Func<Transform> Root;
		public Func<Transform> Frame;
		public Func<bool> Showing;
		public Func<bool> Hosted;
		public bool OutlineOnTop;
		public float Pad;
		public bool NoSkin;
		public bool Wells = true;
		public UiPart Part = UiPart.None;
		public Action<bool> Extra;
		public Func<Transform> ExtraWell;
	}

	private class FrameCands
	{
		public int Sig;
		public readonly List<Transform> List = new List<Transform>();
	}

	private static readonly List<Entry> entries = new List<Entry>();

	/// Registers a panel; the first registration makes the ticker. The plate
	/// itself is painted lazily when the panel is actually showing.
	public static void Add(RectTransform root, Entry e)
	{
		entries.Add(e);
		// The component lives on the first registered root. Its LateUpdate drives every entry.
		if (instance == null)
			instance = root.gameObject.AddComponent<PopupSkins>();
		if (!e.NoSkin)
			UiRoot.AddSkin(root, e.Key, e.Root,
				() => UiStyle.CleanHud, () => { try { return e.Showing(); } catch { return false; } });
	}

	private static PopupSkins instance;
	private readonly HashSet<string> dressed = new HashSet<string>();

	private void LateUpdate()
	{
		using (Perf.Time("popups"))
			LateUpdateTimed();
	}

	private void LateUpdateTimed()
	{
		try { ClampChat(); } catch (Exception ex) { RhSafe.Swallowed(ex); }
		foreach (var e in entries)
		{
			Transform root = null;
			try { root = e.Root?.Invoke(); } catch (Exception ex) { RhSafe.Swallowed(ex); }
			if (root == null) continue;
			bool on = false;
			// NoSkin entries are still driven when CleanHud is off. Any exception counts as not
			// showing.
			try { on = Plugin.Enabled.Value && Pieces.Popups.Value && (UiStyle.CleanHud || e.NoSkin) && e.Showing(); }
			catch (Exception ex) { RhSafe.Swallowed(ex); }
			var frame = e.Frame != null ? SafeFrame(e) : null;
			if (frame == null) frame = FindFrame(root);
			if (frame == null) continue;
			if (e.Part != UiPart.None && root.GetComponent<AppearancePart>() == null)
				root.gameObject.AddComponent<AppearancePart>().Part = e.Part;
			using var theme = Appearance.Use(e.Part != UiPart.None ? e.Part : Appearance.Current);
			// Extra is called every frame with the current state, including when off, so it can
			// undo its own changes (MapPicker restores the slot art this way).
			if (e.Extra != null) { try { e.Extra(on); } catch (Exception ex) { Plugin.Log.LogWarning($"{e.Key}: {ex.Message}"); } }
			// Clear runs once, on the frame the key leaves the dressed set. Hidden panels that
			// were never dressed are not touched.
			if (!on) { if (dressed.Remove(e.Key)) Clear(frame); continue; }
			bool hosted = false;
			try { hosted = e.Hosted != null && e.Hosted(); } catch (Exception ex) { RhSafe.Swallowed(ex); }
			if (hosted) PopIn.Stop(frame);
			// dressed.Add is true only on the first shown frame after being hidden, so the pop-in
			// plays once per showing. It is skipped for the map and for hosted panels.
			if (dressed.Add(e.Key) && e.Key != "map" && !hosted) PopIn.Play(frame);
			Plate(frame, e.Pad, !hosted);
			WordDividers.Ensure(frame);
			if (e.OutlineOnTop) Outline(frame);
			if (e.Wells) SinkWells(frame);
			else
			{
				// Without wells, the active scroll views still get smooth scrolling. scrolls is a
				// shared buffer, cleared before each fill.
				scrolls.Clear();
				frame.GetComponentsInChildren(false, scrolls);
				foreach (var s in scrolls) SmoothScroll.On(s);
			}
			if (e.ExtraWell != null)
			{
				Transform ew = null;
				try { ew = e.ExtraWell(); } catch (Exception ex) { RhSafe.Swallowed(ex); }
				if (ew is RectTransform ewR) Well(ewR);
			}
		}
	}


	// --- popups: vanilla frame + our plate ---------------------------

	private static readonly FieldInfo fAnim = AccessTools.Field(typeof(TextViewer), "m_animator");
	private static readonly FieldInfo fRaven = AccessTools.Field(typeof(TextViewer), "m_animatorRaven");
	private static readonly int visibleId = ZSyncAnimation.GetHash("visible");

	/// Cached frame candidates per popup root, rebuilt when the root's child
	/// shape changes.
	private static readonly Dictionary<Transform, FrameCands> frameCands = new Dictionary<Transform, FrameCands>();
	private static readonly List<Transform> prune = new List<Transform>();
	private static readonly List<ScrollRect> scrolls = new List<ScrollRect>();

	/// Is the message window (or the raven's) up? Judged by its own animator's
	/// visible bool.
	public static bool TextUp(bool raven = false)
	{
		var tv = TextViewer.instance;
		if (tv == null) return false;
		var anim = (raven ? fRaven : fAnim)?.GetValue(tv) as Animator;
		// A disabled or inactive animator counts as not up, whatever its visible bool says.
		return anim != null && anim.isActiveAndEnabled && anim.GetBool(visibleId);
	}

	/// BuildUIV2's selection window, found by name in the Hud subtree and
	/// cached once found.
	private static Transform buildWindow;

	public static Transform BuildWindow()
	{
		// A destroyed window compares equal to null, so the search runs again.
		if (buildWindow != null) return buildWindow;
		if (Hud.instance == null) return null;
		foreach (var t in Hud.instance.GetComponentsInChildren<Transform>(true))
			if (t.name == "BuildUIV2")
			{
				buildWindow = t.Find("bar/SelectionWindow");
				break;
			}
		return buildWindow;
	}

	/// The chat pane's own window back: the smallest Image under the chat
	/// window that is larger than a small widget but below 60% of the window.
	public static Transform ChatBack()
	{
		var win = Chat.instance != null ? Chat.instance.m_chatWindow : null;
		if (win == null) return null;
		Transform best = null;
		float bestA = float.MaxValue;
		foreach (var img in win.GetComponentsInChildren<Image>(true))
		{
			// Images this code adds carry the rhui_ prefix and must not be picked as the back.
			if (img.name.StartsWith("rhui_")) continue;
			var s = img.rectTransform.rect;
			float area = s.width * s.height;
			// The area must be strictly over 20000 (a 200×100 image is rejected) and under 60% of
			// the window. For a 500×400 window that caps it below 120000. The smallest such image
			// wins.
			if (area > 20000f && area < win.rect.width * win.rect.height * 0.6f && area < bestA)
			{
				best = img.transform;
				bestA = area;
			}
		}
		return best;
	}

	/// Keeps the chat window inside the right edge of the screen: when it
	/// would spill over, its width shrinks by the overshoot.
	public static void ClampChat()
	{
		var win = Chat.instance != null ? Chat.instance.m_chatWindow : null;
		if (win == null || !win.gameObject.activeInHierarchy) return;
		var canvas = win.GetComponentInParent<Canvas>();
		if (canvas == null) return;
		var cr = (RectTransform)canvas.rootCanvas.transform;
		var wc = new Vector3[4];
		win.GetWorldCorners(wc);
		var min = (Vector2)cr.InverseTransformPoint(wc[0]);
		var max = (Vector2)cr.InverseTransformPoint(wc[2]);
		// The overshoot is measured in root-canvas units against a 24-unit margin from the right
		// edge. Overshoots of half a unit or less are ignored.
		float spill = max.x - (cr.rect.xMax - 24f);
		if (spill > 0.5f)
			win.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
				win.rect.width - spill * (win.rect.width / Mathf.Max(1f, max.x - min.x)));
		CentreChatText(win);
	}

	/// Fits the output text and the input bar inside the chat back with a
	/// fixed inset; an unwrapped output text is switched to normal wrapping.
	/// Every offset is corrected by the current measurement, so each frame is
	/// also a repair.
	private static void CentreChatText(RectTransform window)
	{
		var back = ChatBack() as RectTransform;
		var chat = Chat.instance;
		if (back == null || chat == null) return;
		foreach (var txt in new TMP_Text[] { chat.m_output,
			chat.m_input != null ? chat.m_input.textComponent : null })
		{
			if (txt == null) continue;
			// Only the output text has its wrapping changed.
			if (txt == chat.m_output && txt.textWrappingMode == TextWrappingModes.NoWrap)
				txt.textWrappingMode = TextWrappingModes.Normal;
			var r = txt.rectTransform;
			// For the input, the field's own rect is moved, not its text component.
			var bar = txt == chat.m_output ? r : chat.m_input.transform as RectTransform;
			if (bar == null) continue;
			var bw = new Vector3[4];
			back.GetWorldCorners(bw);
			var tw = new Vector3[4];
			bar.GetWorldCorners(tw);
			// Corners are in world space, so the 14-unit inset and the 0.5 tolerance are scaled by
			// lossyScale. The deltas are divided back by it to get local offsets.
			float s = Mathf.Max(1e-4f, bar.lossyScale.x);
			float inset = 14f * s;
			float left = bw[0].x + inset, right = bw[2].x - inset;
			float dLeft = left - tw[0].x, dRight = tw[2].x - right;
			if (Mathf.Abs(dLeft) < 0.5f * s && Mathf.Abs(dRight) < 0.5f * s) continue;
			// A positive dLeft means the left edge sits outside the inset, so offsetMin moves
			// right. A positive dRight pulls offsetMax in.
			bar.offsetMin += new Vector2(dLeft / s, 0f);
			bar.offsetMax -= new Vector2(dRight / s, 0f);
		}
	}

	// --- floating popups: own plate + outline at their natural size ---------

	/// Pulls the frame back inside the right and bottom screen edges: measure
	/// the whole frame in corners (the canvas may be scaled) and shift back by
	/// the overshoot.
	private static void KeepOnScreen(RectTransform frame, float pad)
	{
		var canvas = frame.GetComponentInParent<Canvas>();
		if (canvas == null) return;
		var cr = (RectTransform)canvas.rootCanvas.transform;
		var wc = new Vector3[4];
		frame.GetWorldCorners(wc);
		var min = (Vector2)cr.InverseTransformPoint(wc[0]);
		var max = (Vector2)cr.InverseTransformPoint(wc[2]);
		var s = cr.rect;
		// Canvas units per local unit. Example: a 300-wide frame spanning 600 canvas units gives
		// unit 2, so a pad of 8 counts as 16.
		float unit = (max.x - min.x) / Mathf.Max(1f, frame.rect.width);
		// dx is never positive and dy never negative: the frame is only pushed left and up,
		// keeping an 8-unit margin.
		float dx = Mathf.Min(0f, s.xMax - 8f - (max.x + pad * unit));
		float dy = Mathf.Max(0f, s.yMin + 8f - (min.y - pad * unit));
		if (Mathf.Abs(dx) > 0.5f || dy > 0.5f)
			frame.anchoredPosition += new Vector2(dx, dy) / Mathf.Max(1e-4f, unit);
	}

	/// The Frame delegate may throw; treat that as no frame.
	private static RectTransform SafeFrame(Entry e)
	{
		try { return e.Frame() as RectTransform; } catch { return null; }
	}


	/// The first active child or grandchild whose name holds "frame", else
	/// the root itself.
	public static RectTransform FindFrame(Transform root)
	{
		int sig = Shape(root);
		if (!frameCands.TryGetValue(root, out var c) || c.Sig != sig)
		{
			// An existing entry is reused when only its signature changed, so no new list is
			// allocated.
			c = c ?? (c = new FrameCands());
			c.Sig = sig;
			c.List.Clear();
			for (int i = 0; i < root.childCount; i++)
			{
				var ch = root.GetChild(i);
				if (ch.name.IndexOf("frame", StringComparison.OrdinalIgnoreCase) >= 0) c.List.Add(ch);
				for (int j = 0; j < ch.childCount; j++)
				{
					var gc = ch.GetChild(j);
					if (gc.name.IndexOf("frame", StringComparison.OrdinalIgnoreCase) >= 0) c.List.Add(gc);
				}
			}
			frameCands[root] = c;
			// Keys whose objects were destroyed compare equal to null under Unity's equality. They
			// are only pruned once the cache passes 64 entries.
			if (frameCands.Count > 64)
			{
				prune.Clear();
				foreach (var k in frameCands.Keys) if (k == null) prune.Add(k);
				foreach (var k in prune) frameCands.Remove(k);
			}
		}
		// Candidates are in child order, each child before its grandchildren. activeSelf is
		// tested, not activeInHierarchy.
		foreach (var f in c.List)
			if (f != null && f.gameObject.activeSelf) return f as RectTransform;
		return root as RectTransform;
	}

	/// Signature of the root's children (instance IDs and child counts), so
	/// the cached candidates are rebuilt when the window rebuilds itself.
	private static int Shape(Transform root)
	{
		int h = root.childCount;
		for (int i = 0; i < root.childCount; i++)
		{
			var c = root.GetChild(i);
			// The int arithmetic wraps on overflow, which is the C# default. Any change to a
			// child's identity or child count changes the signature.
			h = h * 31 + c.GetInstanceID();
			h = h * 7 + c.childCount;
		}
		return h;
	}

	/// Paints the rune plate behind the frame. It is rebuilt every time the
	/// panel's size changes, since the window grows in stages.
	public static void Plate(RectTransform frame, float pad = 0f, bool keepOnScreen = true)
	{
		var rect = frame.rect;
		var size = rect.size + Vector2.one * pad * 2f;
		// Keeping on screen happens before the size check, so frames too small for a plate are
		// still pulled in.
		if (keepOnScreen) KeepOnScreen(frame, pad);
		if (size.x < 20f || size.y < 20f) return;
		var plate = frame.Find("rhui_plate") as RectTransform;
		if (plate != null)
		{
			var ds = plate.sizeDelta - size;
			// The plate is rebuilt when its size differs by 1 unit or more, or when something else
			// has taken the first sibling slot.
			if (ds.sqrMagnitude < 1f && plate.GetSiblingIndex() == 0) return;
		}
		if (plate != null) UnityEngine.Object.Destroy(plate.gameObject);
		plate = UiUtil.NewRect("rhui_plate", frame);
		plate.anchorMin = plate.anchorMax = plate.pivot = new Vector2(0.5f, 0.5f);
		plate.sizeDelta = size;
		plate.anchoredPosition = Vector2.zero;
		// As the first sibling, the plate draws behind the vanilla frame content.
		plate.SetAsFirstSibling();
		// ignoreLayout keeps any layout group on the frame from positioning or sizing the plate.
		plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
		WindowB.Build(plate, size, tip: false);
		// Plate images take no raycasts, so clicks reach the window below.
		foreach (var img in plate.GetComponentsInChildren<Image>()) img.raycastTarget = false;
	}


	/// Outline on top of the frame (floating cards such as ShowMessage).
	public static void Outline(RectTransform frame)
	{
		var rect = frame.rect;
		var size = rect.size;
		var outline = frame.Find("rhui_outline") as RectTransform;
		if (outline != null)
		{
			var ds = outline.sizeDelta - size;
			if (ds.sqrMagnitude < 1f)
			{
				// Re-raised to last sibling every frame, so children added later do not draw over
				// the outline.
				if (outline.GetSiblingIndex() != frame.childCount - 1) outline.SetAsLastSibling();
				return;
			}
		}
		if (outline != null) UnityEngine.Object.Destroy(outline.gameObject);
		var img = UiUtil.NewImage("rhui_outline", frame, Color.white);
		img.raycastTarget = false;
		outline = img.rectTransform;
		outline.anchorMin = outline.anchorMax = outline.pivot = new Vector2(0.5f, 0.5f);
		outline.sizeDelta = size;
		outline.anchoredPosition = Vector2.zero;
		img.sprite = ShapeArt.GoldOutline(size.x, size.y, 10f, 1.5f, 0.35f);
		img.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
		outline.SetAsLastSibling();
	}

	/// Sinks every scroll well of a window under it, so the content area reads
	/// as a carved field inside the fitted plate.
	public static void SinkWells(RectTransform frame)
	{
		scrolls.Clear();
		frame.GetComponentsInChildren(false, scrolls);
		foreach (var sr in scrolls)
		{
			var area = sr.transform as RectTransform;
			if (area == null || area.name.StartsWith("rhui_")) continue;
			SmoothScroll.On(sr);
			Well(area);
		}
	}

	/// A recessed dark field behind a content area: body material plus inset
	/// shadow, under (never over) the text.
	public static void Well(RectTransform area)
	{
		var size = area.rect.size;
		// Areas under 30×20 get no well.
		if (size.x < 30f || size.y < 20f) return;
		var well = area.Find("rhui_well") as RectTransform;
		if (well != null)
		{
			var ds = well.sizeDelta - size;
			if (ds.sqrMagnitude < 1f) return;
		}
		if (well != null) UnityEngine.Object.Destroy(well.gameObject);
		well = UiUtil.NewRect("rhui_well", area);
		well.anchorMin = Vector2.zero;
		well.anchorMax = Vector2.one;
		well.pivot = new Vector2(0.5f, 0.5f);
		well.offsetMin = well.offsetMax = Vector2.zero;
		// First sibling, so the well stays under the text.
		well.SetAsFirstSibling();
		well.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
		var floorImg = UiUtil.NewImage("Floor", well, Color.white);
		floorImg.raycastTarget = false;
		UiUtil.Stretch(floorImg.rectTransform);
		floorImg.sprite = ShapeArt.RoundRect(size.x, size.y, 8f, new Color(0.024f, 0.024f, 0.028f, 0.55f), new Color(0.024f, 0.024f, 0.028f, 0.55f));
		var inset = UiUtil.NewImage("Inset", well, Color.white);
		inset.raycastTarget = false;
		UiUtil.Stretch(inset.rectTransform);
		inset.sprite = ShapeArt.InsetShadow(size.x, size.y, 8f, 10f);
		floorImg.gameObject.AddComponent<PlateTransparency>().Base = new Color(1f, 1f, 1f, 1f);
		EldenSkin.Dress(floorImg, () => EldenTheme.Well(size.x, size.y), null, false);
		EldenSkin.Dress(inset, null, null, true);
	}

	/// The whole window on one image: the window plate sized to the panel at
	/// its natural size plus a padding on each side.
	public static void MapWindow(RectTransform panel, float pad = 8f)
	{
		var rect = panel.rect;
		var size = rect.size;
		if (size.x < 20f || size.y < 20f) return;
		var outer = size + Vector2.one * (2f * pad);
		var win = panel.Find("rhui_mapwin") as RectTransform;
		if (win != null)
		{
			var ds = win.sizeDelta - outer;
			if (ds.sqrMagnitude < 1f) return;
			UnityEngine.Object.Destroy(win.gameObject);
		}
		win = UiUtil.NewRect("rhui_mapwin", panel);
		win.anchorMin = win.anchorMax = win.pivot = new Vector2(0.5f, 0.5f);
		win.sizeDelta = outer;
		// Centring on rect.center keeps the window over the panel when the panel's pivot is not
		// centred.
		win.anchoredPosition = panel.rect.center;
		win.SetAsFirstSibling();
		win.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
		WindowB.Build(win, outer, tip: false);
	}

	// --- map node picker: the colored medallions ARE the buttons ------------

	private static readonly string[] pickerPanels = { "IconPanel", "IconPanel2", "IconPingPanel" };
	private static readonly Dictionary<Image, bool> pickerOrig = new Dictionary<Image, bool>();
	private static readonly Dictionary<Image, Sprite> pickerSel = new Dictionary<Image, Sprite>();

	/// The map window(s): drop the gold slot art (the round colored
	/// medallions stay - they ARE the button and carry the selected tint)
	/// and give the box one unified plate.
	public static void MapPicker(bool on)
	{
		var map = Minimap.instance != null && Minimap.instance.m_largeRoot != null
			? Minimap.instance.m_largeRoot.transform : null;
		if (map == null) return;
		if (!on)
		{
			// Nothing was captured, so there is nothing to restore and the per-panel lookups are
			// skipped.
			if (pickerOrig.Count == 0 && pickerSel.Count == 0) return;
			foreach (var kv in pickerOrig)
				if (kv.Key != null) kv.Key.enabled = kv.Value;
			foreach (var kv in pickerSel)
				if (kv.Key != null) { kv.Key.sprite = kv.Value; kv.Key.type = Image.Type.Sliced; }
			pickerOrig.Clear();
			pickerSel.Clear();
			foreach (var name in pickerPanels)
			{
				var t = map.Find(name + "/rhui_well");
				if (t != null) UnityEngine.Object.Destroy(t.gameObject);
				t = map.Find(name + "/rhui_mapwin");
				if (t != null) UnityEngine.Object.Destroy(t.gameObject);
			}
			return;
		}
		foreach (var name in pickerPanels)
		{
			var panel = map.Find(name) as RectTransform;
			if (panel == null) continue;
			Hide(panel.GetComponent<Image>());
			Hide(panel.Find("Bkg")?.GetComponent<Image>());
			if (panel.gameObject.activeInHierarchy) MapWindow(panel);
			foreach (Transform slot in panel)
			{
				var sel = slot.Find("Selected")?.GetComponent<Image>();
				if (sel == null) continue;
				var sz = sel.rectTransform.rect.size;
				if (sz.x < 8f || sz.y < 8f) continue;
				// Only the first-seen sprite is stored, so later frames never overwrite it with
				// the replacement art.
				if (!pickerSel.ContainsKey(sel)) pickerSel[sel] = sel.sprite;
				var want = EldenTheme.Active
					? EldenTheme.SlotGlow(Mathf.Min(sz.x, sz.y))
					: ShapeArt.GoldOutline(sz.x, sz.y, 8f, 1.5f, 0.35f);
				if (sel.sprite == want) continue;
				sel.sprite = want;
				sel.type = Image.Type.Simple;
				sel.color = Color.white;
			}
		}
	}

	private static void Hide(Image img)
	{
		if (img == null) return;
		// Records only the first-seen enabled state. MapPicker(false) restores from it.
		if (!pickerOrig.ContainsKey(img)) pickerOrig[img] = img.enabled;
		if (img.enabled) img.enabled = false;
	}

	private static void Clear(RectTransform frame)
	{
		var plate = frame.Find("rhui_plate");
		if (plate != null) UnityEngine.Object.Destroy(plate.gameObject);
		var outline = frame.Find("rhui_outline");
		if (outline != null) UnityEngine.Object.Destroy(outline.gameObject);
		WordDividers.Remove(frame);
		// Wells are removed at any depth, including under inactive children.
		foreach (var t in frame.GetComponentsInChildren<Transform>(true))
			if (t != null && t.name == "rhui_well") UnityEngine.Object.Destroy(t.gameObject);
	}
}
