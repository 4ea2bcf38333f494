using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
	/// <summary>The standard window: uniform plate, thin gold ring, gem flush on the top edge,
	/// nothing else. @AD<123> @AD<164> @QD<37></summary>
	public static class WindowB {
		// @AD<124>
		public static void Build(RectTransform frame, Vector2 size, bool tip = false,
				float head = 0) {
			var plate = UiUtil.NewImage("Plate", frame, Color.white);
			plate.raycastTarget = true;
			plate.sprite = ShapeArt.RoundRect(size.x, size.y, 10f,
				new Color(0.055f, 0.055f, 0.063f, 1f), new Color(0.078f, 0.078f, 0.09f, 1f));
			UiUtil.Stretch(plate.rectTransform);
			var line = UiUtil.NewImage("Outline", frame, Color.white);
			line.raycastTarget = false;
			line.sprite = ShapeArt.GoldOutline(size.x, size.y, 10f, 1f, 0.3f);
			UiUtil.Stretch(line.rectTransform);

			// Gem: a square turned 45 degrees that straddles the top edge.
			var back = UiUtil.NewImage("GemBack", frame, Color.black);
			back.raycastTarget = false;
			var backRt = back.rectTransform;
			// Anchored at top center with no offset, so the gem's middle sits on the top edge.
			backRt.anchorMin = backRt.anchorMax = new Vector2(0.5f, 1);
			backRt.sizeDelta = new Vector2(10, 10);
			backRt.anchoredPosition = Vector2.zero;
			backRt.localRotation = Quaternion.Euler(0, 0, 45);
			var gem = UiUtil.NewImage("Gem", backRt, UiStyle.Hover);
			gem.raycastTarget = false;
			UiUtil.Stretch(gem.rectTransform, 1.4f);
			// Plate transparency follows the live config each frame.
			plate.gameObject.AddComponent<PlateTransparency>();
			// Inventory dressing swap @AD<403> @AD<404> @AD<405>/@AD<406>/@AD<407>/@AD<408> @AD<409> @QD<115>
			var own = plate.sprite;
			ThemeSwap.AddLook(plate.gameObject, look => {
				// Look 1 picks the tooltip skin when tip is set and the window skin otherwise.
				// Look 2 uses the other theme. Any other value gives null and keeps the plain
				// plate.
				Sprite s = look == UiLook.Pov ? (tip ? PovTheme.Tooltip(size.x, size.y, head)
					: PovTheme.Window(size.x, size.y))
					: look == UiLook.Elden ? EldenTheme.Window(size.x, size.y) : null;
				plate.sprite = s != null ? s : own;
				line.enabled = s == null; // per-panel skin or dark theme already give the ring
				back.gameObject.SetActive(s == null);
			});
		}
	}
}
