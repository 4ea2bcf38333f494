using System;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>A toggle drawn as two swords that tilt into a cross when it is on.</summary>
public class SwordsToggle : MonoBehaviour
{
	private const float ThemeCross = 0.58f;
	private const float ThemeAngle = 34f;

	public Toggle Source;
	private RectTransform left, right;
	private Image li, ri;
	/// <summary>
	/// -1 makes the first Update snap to the current state instead of animating from off.
	/// </summary>
	private float t = -1f;
	/// <summary>
	/// Static, so one value serves every toggle. Each Sword call overwrites it.
	/// </summary>
	private static bool coloured;

	public static SwordsToggle Create(Transform parent, float size)
	{
		var go = UiUtil.NewRect("rhui_swords", parent);
		go.sizeDelta = new Vector2(size, size);
		// Transparent graphic so the whole button box is clickable.
		var hit = go.gameObject.AddComponent<Image>();
		hit.color = Color.clear;
		hit.raycastTarget = true;
		var c = go.gameObject.AddComponent<SwordsToggle>();
		c.li = Sword(go, size);
		c.ri = Sword(go, size);
		c.left = c.li.rectTransform;
		c.right = c.ri.rectTransform;

		return c;
	}

	private static Image Sword(RectTransform parent, float size)
	{
		var img = UiUtil.NewImage("Sword", parent, UiStyle.Rest);
		img.raycastTarget = false;
		var art = MenuArt.Own("menu_sword");
		var drawn = art ?? ShapeArt.Rune("sword", size * 0.95f);
		var r = img.rectTransform;
		r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
		var swordH = size * 0.95f;
		r.pivot = new Vector2(0.5f, 0.6f);

		ThemeSwap.AddLook(img.gameObject, look =>
		{
			var themed = IconSkin.ThemeArt("menu_sword");
			var s = themed ?? art;
			img.sprite = s ?? drawn;
			r.pivot = new Vector2(0.5f,
				look == UiLook.Pov && themed != null ? ThemeCross : 0.6f);
			// Keeps the art's aspect at the sword height. With no sprite it uses 10:14. Example:
			// height 38 gives a width of about 27.1.
			r.sizeDelta = s != null ? new Vector2(swordH * s.rect.width / s.rect.height, swordH) : new Vector2(swordH * 10f / 14f, swordH);
		});
		coloured = art != null;

		return img;
	}

	private void Update()
	{
		if (Source == null)
		{
			return;
		}

		var target = Source.isOn ? 1f : 0f;
		// 5 per second gives a 0.2 s swing. Unscaled time keeps it moving while the game is
		// paused.
		t = t < 0 ? target : Mathf.MoveTowards(t, target, Time.unscaledDeltaTime * 5f);
		// Smoothstep easing. Example: t 0.25 gives e 0.15625.
		var e = t * t * (3f - 2f * t);
		// Exact float compare is reliable because the pivot is only ever assigned this same
		// constant or 0.6; it marks that look 1 theme art is showing.
		var crossed = left.pivot.y == ThemeCross;

		// Off: a small gap between the swords. On: tilted into a cross (less steeply for the theme art).
		float distance = Mathf.Lerp(7f, 0f, e);
		var angle = Mathf.Lerp(0f, crossed ? ThemeAngle : 38f, e);
		// Shifts the sword up by its off-centre pivot so the blade stays centred in the box while
		// it rotates about that pivot. Example: size 40 gives a height of 38, and pivot 0.6 gives
		// dy 3.8.
		var dy = ((RectTransform)transform).sizeDelta.y * 0.95f * (left.pivot.y - 0.5f);
		left.anchoredPosition = new Vector2(-distance, dy);
		left.localRotation = Quaternion.Euler(0, 0, -angle);
		right.anchoredPosition = new Vector2(distance, dy);
		right.localRotation = Quaternion.Euler(0, 0, angle);

		// Own art brightens from a light grey; the drawn fallback blends from the rest to the hover colour.
		var hover = Source.interactable && UiUtil.Hovered(Source.transform.GetComponent<RectTransform>());
		var rest = coloured
			? Color.Lerp(new Color(0.86f, 0.86f, 0.86f, 1f), Color.white, Mathf.Max(e, hover ? 1f : 0f))
			: Color.Lerp(UiStyle.Rest, UiStyle.Hover, Mathf.Max(e, hover ? 0.5f : 0f));

		// Grow by 8% while hovered.
		var sc = transform.localScale.x;
		var ts = hover ? 1.08f : 1f;
		if (Mathf.Abs(sc - ts) > 0.001f)
		{
			// 1.2 per second reaches 1.08 in about 0.07 s. The 0.001 check above skips writing the
			// scale once it has settled.
			transform.localScale = Vector3.one * Mathf.MoveTowards(sc, ts, Time.unscaledDeltaTime * 1.2f);
		}

		if (!Source.interactable)
		{
			rest.a *= 0.4f;
		}

		li.color = ri.color = rest;
	}
}

/// <summary>Valheim's own bar styling re-dressed in the chosen look's colours.</summary>
public class ThemedBar : MonoBehaviour
{
	public const float BorderThickness = 1.25f;

	private int builtLook = -1;
	private int builtAppearance = -1;
	private RectTransform reveal, follow;
	private Image[] hidden;
	private Color[] was;
	private bool followAnchor;
	private Color colour;
	private bool withTrackArt;
	private Vector2 builtSize;
	private Image roundFill;
	private float roundW = -1f;
	private Color dark, bright;
	private RectTransform[] trailOf;
	/// <summary>
	/// -1 makes the next Sync snap to the target with no trail.
	/// </summary>
	private float trail01 = -1f;
	private float trailHold;

	/// <summary>Hide the vanilla art and lay a rounded bar over it that follows the given fill rect.</summary>
	public static ThemedBar Dress(RectTransform bar, Color color, RectTransform fill, bool followAnchor, bool track, params Image[] hide)
	{
		// Reuses the component, so dressing a bar again rebuilds it instead of stacking copies.
		var existing = bar.GetComponent<ThemedBar>() ?? bar.gameObject.AddComponent<ThemedBar>();
		existing.Build(bar, color, fill, followAnchor, track, hide);
		return existing;
	}

	/// <summary>Let the fill trail behind these bars, easing down after a short hold.</summary>
	public void TrailOf(params RectTransform[] bars)
	{
		trailOf = bars;
		// Makes the next Sync start the trail from the current value.
		trail01 = -1f;
	}

	/// <summary>Hide the given art and put a dark pill track behind the bar, optionally with a gold outline.</summary>
	public static void Track(RectTransform bar, bool edge, params Image[] hide)
	{
		if (bar.Find("rhui_bar_track") != null)
		{
			return;
		}

		var bs = bar.rect.size;
		// At least 4 px so the generated sprites keep a usable size before layout has run.
		var bw = Mathf.Max(4f, bs.x);
		var bh = Mathf.Max(4f, bs.y);
		foreach (var img in hide)
		{
			if (img != null)
			{
				img.enabled = false;
			}
		}

		var track = UiUtil.NewImage("rhui_bar_track", bar, Appearance.Fade(new Color(0f, 0f, 0f, 0.65f), "OpTrack"));
		track.raycastTarget = false;
		track.sprite = ShapeArt.Pill(bw, bh);
		Center(track.rectTransform, bw, bh);
		track.transform.SetAsFirstSibling();

		if (!edge)
		{
			return;
		}

		var outline = UiUtil.NewImage("rhui_bar_edge", bar, Color.white);
		outline.raycastTarget = false;
		// One pixel larger on each side, with a radius of half the height for round ends. Example:
		// height 10 gives 12 and radius 6.
		outline.sprite = ShapeArt.GoldOutline(bw + 2f, bh + 2f, (bh + 2f) / 2f, 1f, 0.3f);
		Center(outline.rectTransform, bw + 2f, bh + 2f);
	}

	/// <summary>A black rounded outline around a bar, slightly larger than the bar and placed behind it.</summary>
	public static void Border(RectTransform bar, float t)
	{
		if (bar.Find("rhui_bar_border") != null)
		{
			return;
		}

		var bs = bar.rect.size;
		// Adds t on each side. Example: 1.25 around 100×10 gives 102.5×12.5.
		var w = Mathf.Max(4f, bs.x) + 2f * t;
		var h = Mathf.Max(4f, bs.y) + 2f * t;
		var img = UiUtil.NewImage("rhui_bar_border", bar, Color.black);
		img.raycastTarget = false;
		img.sprite = ShapeArt.Pill(w, h);
		Center(img.rectTransform, w, h);
		img.transform.SetAsFirstSibling();
	}

	/// <summary>Show the vanilla art again and remove the track, edge, border and frame pieces.</summary>
	public static void Untrack(RectTransform bar, params Image[] show)
	{
		foreach (var img in show)
		{
			if (img != null)
			{
				img.enabled = true;
			}
		}

		foreach (Transform t in bar)
		{
			// Only these four names are removed. The reveal and fill made by Dress stay.
			if (t.name is "rhui_bar_track" or "rhui_bar_edge" or "rhui_bar_border" or "rhui_bar_themeframe")
			{
				Destroy(t.gameObject);
			}
		}
	}

	/// <summary>Theme frame art drawn above the bar; it follows the current look.</summary>
	public static void ThemeFrame(RectTransform bar)
	{
		if (bar.Find("rhui_bar_themeframe") != null)
		{
			return;
		}

		var img = UiUtil.NewImage("rhui_bar_themeframe", bar, Color.white);
		img.raycastTarget = false;
		// Stays hidden until the first LateUpdate decides whether this look has frame art.
		img.enabled = false;
		img.gameObject.AddComponent<BarThemeFrame>();
	}

	/// <summary>
	/// Keeps the frame on top of the bar and swaps the frame, track and border art whenever the look, size or
	/// appearance changes.
	/// </summary>
	private class BarThemeFrame : MonoBehaviour
	{
		private Image frame, track, border;
		private Sprite ownTrack;
		private Color ownTrackColor;
		private Vector2 size;
		private int look;
		private int seen = -1;
		private bool first = true;

		private void LateUpdate()
		{
			if (transform.parent is not RectTransform bar)
			{
				return;
			}

			if (frame == null)
			{
				frame = GetComponent<Image>();
			}

			if (track == null)
			{
				track = bar.Find("rhui_bar_track")?.GetComponent<Image>();
				if (track != null)
				{
					ownTrack = track.sprite;
					// Stored before any fade so Fade can be reapplied when the appearance version
					// changes.
					ownTrackColor = new Color(0f, 0f, 0f, 0.65f);
				}
			}

			if (border == null)
			{
				border = bar.Find("rhui_bar_border")?.GetComponent<Image>();
			}

			// Art recreates bar pieces later, so this moves the frame back to the end every frame
			// to keep it drawn on top.
			if (transform.GetSiblingIndex() != bar.childCount - 1)
			{
				transform.SetAsLastSibling();
			}

			var bs = new Vector2(Mathf.Max(4f, bar.rect.width), Mathf.Max(4f, bar.rect.height));
			var currentLook = UiLook.Bars;
			// Rebuilds only when the look, the appearance version or the size changes by more than
			// about 1 px.
			if (!first && currentLook == look && (bs - size).sqrMagnitude < 1f && seen == Appearance.Version)
			{
				return;
			}

			first = false;
			look = currentLook;
			size = bs;
			seen = Appearance.Version;
			var themed = look == UiLook.Pov ? PovTheme.BarFrame(bs.x, bs.y) : null;
			frame.sprite = themed;
			frame.enabled = themed != null;
			Center(frame.rectTransform, bs.x, bs.y);

			if (track != null)
			{
				// Look 1 with frame art uses the Pov track, look 2 uses the Elden track, and
				// anything else falls back to the original pill.
				var th = themed == null ? look == UiLook.Elden ? EldenTheme.BarTrack(bs.x, bs.y) : null : PovTheme.BarTrack(bs.x, bs.y);
				track.sprite = th != null ? th : ownTrack;
				track.color = Appearance.Fade(th != null ? Color.white : ownTrackColor, "OpTrack");
			}

			// The round outline shows only when no theme art draws its own edge.
			if (border != null)
			{
				border.enabled = themed == null && look != UiLook.Elden;
			}
		}
	}

	private void Build(RectTransform bar, Color color, RectTransform fill, bool anchorMode, bool withTrack, Image[] hide)
	{
		// Clear any earlier pieces so dressing the same bar again starts over.
		foreach (Transform t in bar)
		{
			if (t.name.StartsWith("rhui_bar"))
			{
				Destroy(t.gameObject);
			}
		}

		var bs = bar.rect.size;
		var bw = Mathf.Max(4f, bs.x);
		var bh = Mathf.Max(4f, bs.y);
		hidden = hide;
		was = new Color[hide.Length];
		for (var i = 0; i < hide.Length; i++)
		{
			if (hide[i] != null)
			{
				was[i] = hide[i].color;
				// Hidden by clearing the colour rather than disabling. The original colour is kept
				// in was for Remove.
				hide[i].color = Color.clear;
			}
		}

		follow = fill;
		followAnchor = anchorMode;
		colour = color;
		withTrackArt = withTrack;

		Art(bar, bw, bh);
	}

	/// <summary>Build the track, reveal and fill for the current look and size.</summary>
	private void Art(RectTransform bar, float w, float h)
	{
		foreach (Transform t in bar)
		{
			if (t.name.StartsWith("rhui_bar"))
			{
				Destroy(t.gameObject);
			}
		}

		builtSize = new Vector2(w, h);
		var c = colour;
		builtLook = UiLook.Bars;
		builtAppearance = Appearance.Version;
		var pov = builtLook == 1;
		var elden = builtLook == 2;
		var p = pov ? PovTheme.BarFill(w, h, c) : elden ? EldenTheme.BarFill(w, h, c) : null;
		// Example: pure red gives a dark of (0.45, 0, 0) and a bright of (1, 0.35, 0.35).
		Color.RGBToHSV(c, out var hue, out var sat, out var val);
		dark = Color.HSVToRGB(hue, sat, val * 0.45f);
		bright = Color.Lerp(c, Color.white, 0.35f);

		if (withTrackArt)
		{
			var track = UiUtil.NewImage("rhui_bar_track", bar, Appearance.Fade(new Color(0f, 0f, 0f, 0.65f), "OpTrack"));
			track.raycastTarget = false;
			track.sprite = ShapeArt.Pill(w, h);
			Center(track.rectTransform, w, h);
			track.transform.SetAsFirstSibling();
			if (pov && p != null)
			{
				track.sprite = PovTheme.BarTrack(w, h);
				track.color = Appearance.Fade(Color.white, "OpTrack");
			}
			else if (elden && !followAnchor)
			{
				track.sprite = EldenTheme.BarTrack(w, h);
				track.color = Appearance.Fade(Color.white, "OpTrack");
			}
		}

		if (followAnchor)
		{
			reveal = UiUtil.NewRect("rhui_bar_reveal", bar);
			// Left-middle pivot makes width changes grow from the left edge.
			reveal.anchorMin = reveal.anchorMax = reveal.pivot = new Vector2(0f, 0.5f);
			reveal.anchoredPosition = Vector2.zero;
			reveal.sizeDelta = new Vector2(w, h);

			// The fill sprite is rebuilt for each width in Sync so the rounded ends keep their shape.
			roundFill = UiUtil.NewImage("rhui_bar_fill", reveal, Color.white);
			roundFill.raycastTarget = false;
			roundFill.rectTransform.anchorMin = roundFill.rectTransform.anchorMax = roundFill.rectTransform.pivot = new Vector2(0f, 0.5f);
			roundFill.rectTransform.anchoredPosition = Vector2.zero;
			roundW = -1f;
			if (pov && p != null && withTrackArt)
			{
				var overlay = UiUtil.NewImage("rhui_bar_frame", bar, Color.white);
				overlay.raycastTarget = false;
				overlay.sprite = PovTheme.BarFrame(w, h);
				Center(overlay.rectTransform, w, h);
			}

			Sync();
		}
		else
		{
			roundFill = null;
			reveal = UiUtil.NewRect("rhui_bar_reveal", bar);
			reveal.anchorMin = reveal.anchorMax = reveal.pivot = new Vector2(0f, 0.5f);
			reveal.anchoredPosition = Vector2.zero;
			reveal.sizeDelta = new Vector2(w, h);
			// Clips the full-width fill to the revealed width so the sprite is never stretched.
			reveal.gameObject.AddComponent<RectMask2D>();

			var fill = UiUtil.NewImage("rhui_bar_fill", reveal, Color.white);
			fill.raycastTarget = false;
			// Full-width fill clipped by the reveal: the theme's fill art, or a gradient pill in the bar colour.
			fill.sprite = p != null ? p : ShapeArt.GradientPill(w, h, dark, c, bright);
			var fr = fill.rectTransform;
			fr.anchorMin = fr.anchorMax = fr.pivot = new Vector2(0f, 0.5f);
			fr.anchoredPosition = Vector2.zero;
			fr.sizeDelta = new Vector2(w, h);
			if (pov && p != null && withTrackArt)
			{
				var overlay = UiUtil.NewImage("rhui_bar_frame", bar, Color.white);
				overlay.raycastTarget = false;
				overlay.sprite = PovTheme.BarFrame(w, h);
				Center(overlay.rectTransform, w, h);
			}

			Sync();
		}
	}

	/// <summary>Centre a child of the bar at the given size.</summary>
	private static void Center(RectTransform r, float w, float h)
	{
		r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
		r.anchoredPosition = Vector2.zero;
		r.sizeDelta = new Vector2(w, h);
	}

	private void LateUpdate()
	{
		Sync();
	}

	private void Sync()
	{
		if (reveal == null)
		{
			return;
		}

		// The game may repaint its own art; keep it hidden.
		if (hidden != null)
		{
			for (var i = 0; i < hidden.Length; i++)
			{
				if (hidden[i] != null && hidden[i].color.a > 0f)
				{
					// Records the colour the game last painted, so Remove restores that colour
					// rather than the one seen at Build.
					was[i] = hidden[i].color;
					hidden[i].color = Color.clear;
				}
			}
		}

		var self = (RectTransform)transform;
		var bs = new Vector2(Mathf.Max(4f, self.rect.width), Mathf.Max(4f, self.rect.height));
		// Art ends by calling Sync after it has stored the new size, look and version, so this
		// rebuild runs once and does not recurse.
		if ((bs - builtSize).sqrMagnitude > 1f || builtLook != UiLook.Bars || builtAppearance != Appearance.Version)
		{
			Art(self, bs.x, bs.y);
			return;
		}

		var total = self.rect.width;
		var f = 1f;
		if (follow != null)
		{
			// In anchor mode anchorMax.x is already the fraction. Otherwise the fraction is the
			// scaled fill width over the bar width. Example: 60 over 120 gives 0.5.
			f = followAnchor
			          ? Mathf.Clamp01(follow.anchorMax.x)
			          : total > 0.01f ? Mathf.Clamp01(follow.rect.width * follow.localScale.x / total) : 0f;
		}

		if (trailOf != null && Pieces.FxEnemyLag.Value)
		{
			// Trail the first active bar: jump up at once, hold briefly, then ease down.
			var target = f;
			foreach (var other in trailOf)
			{
				if (other != null && other.gameObject.activeInHierarchy)
				{
					// Only the first active bar counts. If none is active, the trail follows this
					// bar's own fraction.
					target = total > 0.01f ? Mathf.Clamp01(other.rect.width * other.localScale.x / total) : 0f;
					break;
				}
			}

			// A rise snaps at once and restarts the 0.5 s hold. A fall waits out the hold, then
			// eases at 0.6 of the bar per second in scaled time. Example: a drop from 1 to 0.4
			// finishes after about 1.5 s.
			if (trail01 < 0f || target >= trail01)
			{
				trail01 = target;
				trailHold = 0.5f;
			}
			else if ((trailHold -= Time.deltaTime) <= 0f)
			{
				trail01 = Mathf.MoveTowards(trail01, target, Time.deltaTime * 0.6f);
			}

			f = trail01;
		}

		var px = total * f;
		if (roundFill != null)
		{
			var hh = self.rect.height;
			// Even pixel widths, never narrower than the bar is tall.
			var stepped = f <= 0.001f ? 0f : Mathf.Max(hh, Mathf.Round(px / 2f) * 2f);
			if (Mathf.Approximately(stepped, roundW))
			{
				return;
			}

			roundW = stepped;
			roundFill.enabled = stepped > 0f;
			if (stepped <= 0f)
			{
				return;
			}

			var art = builtLook == 1 ? PovTheme.BarFill(stepped, hh, colour) : null;
			roundFill.sprite = art != null ? art : ShapeArt.GradientPill(stepped, hh, dark, colour, bright);
			roundFill.rectTransform.sizeDelta = new Vector2(stepped, hh);
			return;
		}

		var bv = reveal.sizeDelta;
		// The tolerance avoids resizing, and the layout work that follows, on every frame.
		if (Mathf.Abs(bv.x - px) > 0.05f)
		{
			reveal.sizeDelta = new Vector2(px, bv.y);
		}
	}

	public void Remove()
	{
		if (hidden != null)
		{
			for (var i = 0; i < hidden.Length; i++)
			{
				if (hidden[i] != null)
				{
					hidden[i].color = was[i];
				}
			}
		}

		foreach (Transform t in transform)
		{
			if (t.name.StartsWith("rhui_bar"))
			{
				Destroy(t.gameObject);
			}
		}

		// Removes only this component. The bar object stays.
		Destroy(this);
	}
}
