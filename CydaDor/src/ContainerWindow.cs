/*
 * Shows a side panel for an open chest. Build lays out a title, action buttons, a grid view bound
 * to the container's grid and a weight label on the frame. Tick then resizes the frame to the
 * grid's current size and refreshes the title and weight text, using the fields Build set, so
 * Build must run first. The panel is gated on the container being open with the clean HUD off, and
 * HideVanilla hides or restores the game's own chest panel.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
	/// <summary>Side container panel: the panel grows with the chest's grid.</summary>
	public class ContainerWindow : InventoryWindow {
		GridView grid;
		TMP_Text title;
		TMP_Text weight;
		public override string Title { get { return "Chest window"; } }
		protected override bool Extra { get { return InvBridge.ContainerOpen && !UiStyle.CleanHud; } }

		// @QA<165>
		protected override void Build() {
			MakeFrame();
			title = UiParts.Title(Frame, "Chest", 32f, 36f);
			UiParts.Place((RectTransform)RuneButton.Create(Frame, "Take all", new Vector2(96, 30), InvBridge.TakeAll, false).transform,
				new Vector2(1, 1), new Vector2(-136, -30), new Vector2(96, 30));
			UiParts.Place((RectTransform)RuneButton.Create(Frame, "Stack", new Vector2(80, 30), InvBridge.StackAll, false).transform,
				new Vector2(1, 1), new Vector2(-36, -30), new Vector2(80, 30));
			if (InvActions.ChestSortAvailable) {
				// Sort is placed left of Take all and only exists when chest sorting is available.
				UiParts.Place((RectTransform)RuneButton.Create(Frame, "Sort", new Vector2(70, 30), InvActions.SortChest, false).transform,
					new Vector2(1, 1), new Vector2(-240, -30), new Vector2(70, 30));
			}
			grid = GridView.Create(Frame, () => InvBridge.ContainerGrid, false);
			var rt = (RectTransform)grid.transform;
			rt.pivot = new Vector2(0, 1);
			rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
			rt.anchoredPosition = new Vector2(36, -74); // @AE<107>
			weight = UiParts.Label(Frame, "", 14, Theme.Muted, TextAnchor.MiddleLeft);
			UiParts.Place(weight.rectTransform, new Vector2(0, 0),
				new Vector2(36, 32), new Vector2(240, 18));
		}

		// @QA<166>
		protected override void Tick() {
			var s = grid.Size;
			// Width is the grid plus 36 per side, never under 320; height adds the grid's 74 top
			// offset and room for the weight label, so a 400x200 grid gives 472x332.
			Rect.sizeDelta = new Vector2(Mathf.Max(s.x + 72, 320), s.y + 74 + 52 + 6); // @AE<108> @QB<135>
			var ig = InventoryGui.instance;
			// Falls back to "Chest" when the game's name label is missing or empty.
			title.text = ig.m_containerName != null && !string.IsNullOrEmpty(ig.m_containerName.text)
				? Strip(ig.m_containerName.text) : "Chest";
			var inv = InvBridge.ContainerGrid != null ? InvBridge.ContainerGrid.GetInventory() : null;
			// Weight rounds up, so 12.1 shows as 13, and is blank without a container grid.
			weight.text = inv != null
				? string.Format("Weight {0}", Mathf.CeilToInt(inv.GetTotalWeight())) : "";
		}

		protected override void HideVanilla(bool on) {
			var gui = InventoryGui.instance;
			if (on && gui != null) VanillaHider.Hide("Vanilla chest panel", () => gui.m_container);
			else VanillaHider.Restore("Vanilla chest panel");
		}
	}

}
