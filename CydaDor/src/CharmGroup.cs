using System;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {

	/// <summary>Two charm slots stacked in one cell. Hovering spreads the second slot out along
	/// the row. While both hold items and overlap, the front slot shows both icons split on a
	/// diagonal.</summary>
	public class CharmGroup : MonoBehaviour {

		/// <summary>
		/// S is the edge of one slot; G is the gap between the two slots once they are spread
		/// apart.
		/// </summary>
		const float S = 52;
		const float G = 6;
		/// <summary>
		/// A static switch, so it holds every charm group open at once for as long as it is set.
		/// </summary>
		public static bool TestOpen;
		public static void TestFan() { TestOpen = !TestOpen; }

		System.Func<InventoryGrid> grid;
		RectTransform ar;      // @AQ<61> first charm slot, stationary
		RectTransform br;      // @AQ<62> second charm slot, slides out on hover
		CanvasGroup bGroup;
		RuneSlot aSlot;        // @AQ<63> so the group can point it at the right @QB<98>
		RectTransform split;   // @AQ<64> half/half of both items while they overlap
		Image splitA;          // @QB<99>
		Image splitB;
		float open;            // @AQ<71> 0 overlapping, 1 spread
		float fanDir = 1;      // @AQ<93> which way the pair spreads
		Vector2i cellA;        // two equal slots sharing the cell, each with its own
		Vector2i cellB;        // @QB<100> and @QB<101>
		bool routed;           // the dragged item's kind picks which cell slot A points at

		public static CharmGroup Create(RectTransform parent, Func<InventoryGrid> grid, float x, float y) {
			var kind = InventorySlots.Kind.Charm;
			return CreatePair(parent, grid, x, y, InventorySlots.CellOf(kind, 0),
				InventorySlots.CellOf(kind, 1), "Charm", "Charm", 1, routed: false);
		}

		// @QA<149> @QA<150> @QA<151> @QA<152> @QA<153>
		public static CharmGroup CreatePair(RectTransform parent, Func<InventoryGrid> grid,
				float x, float y, Vector2i a, Vector2i b, string nameA, string nameB, float fanDir,
				bool routed = true) {
			var root = UiUtil.NewRect("rhui_charms", parent);
			root.pivot = new Vector2(0, 1);
			root.anchorMin = root.anchorMax = new Vector2(0, 1);
			root.anchoredPosition = new Vector2(x, -y);
			root.sizeDelta = new Vector2(S, S);
			var group = root.gameObject.AddComponent<CharmGroup>();
			group.grid = grid;
			group.cellA = a;
			group.cellB = b;
			group.fanDir = fanDir;
			group.routed = routed;
			// Slot B is created before slot A, so A comes later among its siblings and draws on
			// top of B while they are stacked.
			var brSlot = RuneSlot.Create(root, grid, b, 2, null, nameB);
			group.ar = RuneSlot.Create(root, grid, a, 2, null, nameA).GetComponent<RectTransform>();
			group.br = brSlot.GetComponent<RectTransform>();
			foreach (var r in new RectTransform[] { group.br, group.ar }) {
				r.pivot = new Vector2(0, 1);
				r.anchorMin = r.anchorMax = new Vector2(0, 1);
				r.sizeDelta = new Vector2(S, S);
				r.anchoredPosition = Vector2.zero;
			}
			// The CanvasGroup fades B and turns off its clicks as a whole, so no separate code is
			// needed for each child.
			group.bGroup = group.br.gameObject.AddComponent<CanvasGroup>();
			group.aSlot = group.ar.GetComponent<RuneSlot>();

			// @QB<102>
			group.split = UiUtil.NewRect("Split", group.ar);
			UiUtil.Stretch(group.split);
			group.splitA = Half(group.split, true);
			group.splitB = Half(group.split, false);
			// @QB<103>
			var cut = UiUtil.NewImage("Cut", group.split, Color.white);
			cut.raycastTarget = false;
			cut.sprite = ShapeArt.Diagonal(S, 1.5f, G, UiStyle.Selected);
			UiUtil.Stretch(cut.rectTransform);
			group.Apply(0, null);
			return group;
		}

		// @QA<154>
		static Image Half(RectTransform parent, bool topLeft) {
			var img = UiUtil.NewImage(topLeft ? "TopLeft" : "BottomRight", parent, Color.white);
			img.raycastTarget = false;
			img.sprite = ShapeArt.MaskTriangle(S, topLeft, 1.5f);
			img.material = ShapeArt.ClipMaterial;
			UiUtil.Stretch(img.rectTransform);
			img.gameObject.AddComponent<Mask>().showMaskGraphic = false;
			var clip = UiUtil.NewRect("IconClip", img.rectTransform);
			clip.gameObject.AddComponent<RectMask2D>();
			var icon = UiUtil.NewImage("Icon", clip, Color.white);
			icon.raycastTarget = false;
			icon.preserveAspect = true;
			UiUtil.Stretch(icon.rectTransform);
			// Pushed toward its own corner; the line crosses dead center.
			clip.anchorMin = clip.anchorMax = new Vector2(0.5f, 0.5f);
			clip.sizeDelta = new Vector2(22.88f, 22.88f);
			clip.anchoredPosition = topLeft ? new Vector2(-9.88f, 9.88f)
				: new Vector2(9.88f, -9.88f);
			return icon;
		}

		// @QA<155>
		void LateUpdate() {
			var gridRef = grid == null ? null : grid();
			var inv = gridRef == null ? null : gridRef.GetInventory();
			var first = inv == null ? null : inv.GetItemAt(cellA.x, cellA.y);
			var second = inv == null ? null : inv.GetItemAt(cellB.x, cellB.y);
			if (routed) {
				// @QB<104>
				var dn = InvBridge.DragItem;
				// While an item is being dragged, A targets cell B for quiver items and cell A for
				// anything else. With no drag, if only B holds an item, A shows that item in
				// front.
				aSlot.Pos = dn != null ? (InventorySlots.IsQuiverItem(dn) ? cellB : cellA)
					: (first == null && second != null ? cellB : cellA);
				if (first == null) second = null;   // nothing in slot A to overlap with
			}
			// Hovering B counts only past the halfway point, because B blocks raycasts only once e
			// is above 0.5.
			bool hover = TestOpen || UiUtil.Hovered(ar) ||
				(open > 0.5f && UiUtil.Hovered(br));
			// At a rate of 6 per second the pair fully opens or closes in about 1/6 s. Unscaled
			// time keeps it moving when timeScale is 0.
			open = Mathf.MoveTowards(open, second != null && hover ? 1f : 0f,
				Time.unscaledDeltaTime * 6f);
			// This is smoothstep. For example, open 0.25 gives 0.0625 × 2.5, which is about 0.156.
			Apply(open * open * (3 - 2 * open), second); // @QB<105> @QD<42>
		}

		// @QA<156>
		void Apply(float e, ItemDrop.ItemData second) {
			// At e = 1, B sits 58 units over in the fanDir direction, which is one slot plus the
			// gap.
			br.anchoredPosition = new Vector2((S + G) * e * fanDir, 0);
			bGroup.alpha = e;
			// Until B is more than half spread, clicks fall through to A. This uses the same 0.5
			// cut as the overlap test.
			bGroup.blocksRaycasts = bGroup.interactable = e > 0.5f;
			var gridRef = grid == null ? null : grid();
			var inv = gridRef == null ? null : gridRef.GetInventory();
			var first = inv == null ? null : inv.GetItemAt(cellA.x, cellA.y);
			// Create and OnDisable pass null, so the split view is always hidden there.
			bool overlap = first != null && second != null && e < 0.5f;
			if (split.gameObject.activeSelf != overlap) split.gameObject.SetActive(overlap);
			aSlot.HideIcon = overlap;           // @QB<106>
			if (overlap) {
				splitA.sprite = first.GetIcon();
				splitB.sprite = second.GetIcon();
				// RectMask2D softness is counted in screen pixels. Scaling it keeps the fade edge
				// near 5 units on any canvas, and it is written only when the value changes.
				int soft = Mathf.RoundToInt(5 * split.lossyScale.x);
				foreach (var rm in split.GetComponentsInChildren<RectMask2D>())
					if (rm.softness.x != soft) rm.softness = new Vector2Int(soft, soft);
			}
		}

		void OnDisable() {
			// Reset to closed so that a re-enabled pair starts stacked. Apply needs br, which
			// CreatePair sets.
			open = 0;
			if (br != null) Apply(0, null);
		}
	}
}
