using UnityEngine;

namespace CydaDor
{
	/// <summary>Decides WHEN the inventory glides in and out: on open the panel slides in over
	/// OpenTime and comes to rest in its normal place; after it closes, the fold plays for
	/// CloseTime.</summary>
	public static class InvSlide
	{
		private static bool wasVisible;
		private static bool everOpen;
		private const float OpenTime = 0.22f;
		/// <summary>
		/// -10 puts the first open and close well in the past.
		/// </summary>
		private static float openedAt = -10f;
		private static float progress;               // 0 = at rest, 1 = a full panel height away
		private static float closedAt = -10f;        // moment IsVisible last turned false
		private const float CloseTime = 0.15f;
		/// <summary>True for the whole time the fold is playing after the inventory closed.</summary>
		private static bool closing;
		public static bool Closing { get { Tick(); return closing; } }
		private static int frame = -1;

		/// <summary>Once per frame: detects open and close from the real visibility and derives
		/// progress from the unscaled clock - an ease-out on open, an ease-in on close.</summary>
		private static void Tick()
		{
			// Closing and Offset both call this, so the guard keeps open/close edges and timings
			// from being recomputed within a frame.
			if (frame == Time.frameCount) return;
			frame = Time.frameCount;
			bool visible = InventoryGui.instance != null && InventoryGui.IsVisible();
			float now = Time.unscaledTime;
			if (visible && !wasVisible) { openedAt = now; everOpen = true; }
			if (!visible && wasVisible) closedAt = now;
			wasVisible = visible;

			if (visible)
			{
				float t = Mathf.Clamp01((now - openedAt) / OpenTime);
				// Cubic ease-out from 1 to 0. At 0.11s, t = 0.5 and progress = 0.125.
				progress = (1f - t) * (1f - t) * (1f - t);
				closing = false;                           // a new open beats an old close, always
			}
			else
			{
				float t = (now - closedAt) / CloseTime;
				// everOpen stops a fold from playing before the inventory has ever opened.
				closing = everOpen && t < 1f;
				t = Mathf.Clamp01(t);
				progress = closing ? t * t * t : 0f;
			}
		}

		/// <summary>Offset in panel-layout space: the parent's height times progress, 0 at rest.</summary>
		public static Vector2 Offset(RectTransform parent)
		{
			Tick();
			// Near-zero progress counts as at rest.
			if (parent == null || progress <= 0.0001f) return Vector2.zero;
			return new Vector2(0f, parent.rect.height * progress);
		}
	}
}
