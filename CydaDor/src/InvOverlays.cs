/*
 * Draws a cursor-following copy of the dragged item and a replacement split-stack panel over the
 * inventory, both rebuilt from live game state every frame. Start builds both panels once and
 * leaves them hidden. LateUpdate shows each panel only while the inventory is open and a drag or
 * an active split dialog exists. While a panel is shown, it asks VanillaHider to hide the matching
 * vanilla piece by a string key, and it restores that key otherwise. The split panel reads the
 * vanilla slider, icon and name, writes slider moves back to the dialog, and routes both buttons
 * to the dialog's private methods.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
	/// <summary>Two small panels, both ours: the dragged item drawn by the cursor, and a live
	/// split-stack dialog. The vanilla drag icon and SplitDialog are hidden by VanillaHider while
	/// ours are shown; SplitDialog's values are changed, confirmed and cancelled through its
	/// own members, so the game mutates the stacks exactly as it always has.</summary>
	public class InvOverlays : MonoBehaviour
	{
		/// <summary>
		/// Resolved once by name; a member that is not found leaves null, which every use below
		/// guards with ?. or a null check.
		/// </summary>
		private static readonly FieldInfo fDragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
		private static readonly FieldInfo fSplitIcon = AccessTools.Field(typeof(SplitDialog), "m_splitIcon");
		private static readonly FieldInfo fSplitName = AccessTools.Field(typeof(SplitDialog), "m_splitIconName");
		private static readonly MethodInfo mSplitOk = AccessTools.Method(typeof(SplitDialog), "SplitOk");
		private static readonly MethodInfo mSplitCancel = AccessTools.Method(typeof(SplitDialog), "SplitCancel");

		private RectTransform drag, split;
		private Image dragIcon, splitIcon;
		private TMP_Text dragAmount, splitName, splitAmount;
		private Slider slider;

		/// <summary>
		/// When any of these is false, LateUpdate hides both panels and restores both vanilla
		/// pieces before doing anything else.
		/// </summary>
		private bool On =>
			Plugin.Enabled.Value && Plugin.OwnInventory && InventoryGui.instance != null && InventoryGui.IsVisible();

		private void Start()
		{
			// The cast needs this component to sit on a UI object; it throws on a plain Transform.
			RectTransform root = (RectTransform)transform;
			UiUtil.Stretch(root);

			drag = UiUtil.NewRect("rhui_drag", root);
			drag.sizeDelta = new Vector2(44, 44);
			drag.pivot = new Vector2(0.5f, 0.5f);
			drag.anchorMin = drag.anchorMax = Vector2.zero;
			dragIcon = UiUtil.NewImage("Icon", drag, Color.white);
			UiUtil.Stretch(dragIcon.rectTransform);
			dragIcon.preserveAspect = true;
			dragAmount = UiUtil.NewText("Amount", drag, 14, Theme.Text, TextAnchor.LowerRight);
			UiUtil.Stretch(dragAmount.rectTransform);
			drag.gameObject.SetActive(false);

			BuildSplit(root);
		}

		/// <summary>
		/// Pins r by its top-left corner, with y measured downward from the parent's top-left, so
		/// At(r, 24, 48, 46, 46) puts a 46px box 24 right of and 48 below that corner.
		/// </summary>
		private static void At(RectTransform r, float x, float y, float w, float h)
		{
			r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
			r.sizeDelta = new Vector2(w, h);
			r.anchoredPosition = new Vector2(x, -y);
		}

		private void BuildSplit(RectTransform root)
		{
			split = UiUtil.NewRect("rhui_split", root);
			// The 380x200 panel is centred and raised 80 units; the 332 widths below leave a 24
			// margin on each side.
			UiParts.Place(split, new Vector2(0.5f, 0.5f), new Vector2(0f, 80f), new Vector2(380f, 200f));
			WindowB.Build(split, new Vector2(380f, 200f), false);
			HeaderLine h = HeaderLine.Create(split, 332f);
			RectTransform ht = (RectTransform)h.transform;
			ht.pivot = ht.anchorMin = ht.anchorMax = new Vector2(0.5f, 1f);
			ht.anchoredPosition = new Vector2(0f, -16f);
			h.Set("Split stack");

			// Item well with the dialog's icon.
			Color dark = new Color(0.024f, 0.024f, 0.028f, 0.80f);
			Image well = UiUtil.NewImage("Well", split, Color.white);
			well.raycastTarget = false;
			well.sprite = ShapeArt.RoundRect(46, 46, 8, dark, dark);
			At(well.rectTransform, 24f, 48f, 46f, 46f);
			splitIcon = UiUtil.NewImage("Icon", well.rectTransform, Color.white);
			splitIcon.preserveAspect = true;
			splitIcon.raycastTarget = false;
			UiUtil.Stretch(splitIcon.rectTransform, 5f);

			splitName = UiUtil.NewText("Name", split, 16, UiStyle.Hover, TextAnchor.MiddleLeft);
			splitName.alignment = TextAlignmentOptions.Left;
			splitName.textWrappingMode = TextWrappingModes.NoWrap;
			splitName.overflowMode = TextOverflowModes.Ellipsis;
			splitName.raycastTarget = false;
			At(splitName.rectTransform, 82f, 60f, 174f, 22f);

			// "n / total".
			splitAmount = UiUtil.NewText("Amount", split, 15, UiStyle.Rest, TextAnchor.MiddleRight);
			splitAmount.alignment = TextAlignmentOptions.Right;
			splitAmount.textWrappingMode = TextWrappingModes.NoWrap;
			splitAmount.raycastTarget = false;
			At(splitAmount.rectTransform, 260f, 60f, 96f, 22f);

			// Slider.
			const float width = 332f;
			RectTransform srt = UiUtil.NewRect("Slider", split);
			At(srt, 24f, 106f, width, 22f);
			// A transparent raycast target on the whole 22px row, so clicks beside the thin 6px
			// track still reach the Slider.
			var control = srt.gameObject.AddComponent<Image>();
			control.color = Color.clear;
			control.raycastTarget = true;
			Image track = UiUtil.NewImage("Track", srt, new Color(0f, 0f, 0f, 0.65f));
			track.raycastTarget = false;
			track.sprite = ShapeArt.Pill(width, 6);
			RectTransform trt = track.rectTransform;
			trt.anchorMin = trt.anchorMax = trt.pivot = new Vector2(0.5f, 0.5f);
			trt.sizeDelta = new Vector2(width, 6f);
			trt.anchoredPosition = Vector2.zero;
			RectTransform fillArea = UiUtil.NewRect("Fill Area", trt);
			UiUtil.Stretch(fillArea);
			Image fill = UiUtil.NewImage("Fill", fillArea, Color.white);
			fill.raycastTarget = false;
			fill.sprite = ShapeArt.GradientPill(width, 6, ShapeArt.GoldBottom, UiStyle.Selected, UiStyle.Hover);
			UiUtil.Stretch(fill.rectTransform);
			// With a Filled image, the Slider sets fillAmount rather than stretching the rect, so
			// the gradient pill is cut off instead of squashed.
			fill.type = Image.Type.Filled;
			fill.fillMethod = Image.FillMethod.Horizontal;
			fill.fillOrigin = 0;
			RectTransform handleArea = UiUtil.NewRect("Handle Area", srt);
			UiUtil.Stretch(handleArea);
			// Insets of 8 are half the 16px handle, so the disc's edge stays at the track ends at
			// min and max.
			handleArea.offsetMin = new Vector2(8, 0);
			handleArea.offsetMax = new Vector2(-8, 0);
			Image handle = UiUtil.NewImage("Handle", handleArea, UiStyle.Hover);
			handle.raycastTarget = true;
			handle.sprite = ShapeArt.Disc(16);
			RectTransform hrt = handle.rectTransform;
			hrt.pivot = hrt.anchorMin = hrt.anchorMax = new Vector2(0.5f, 0.5f);
			hrt.sizeDelta = new Vector2(16f, 16f);

			slider = srt.gameObject.AddComponent<Slider>();
			slider.fillRect = fill.rectTransform;
			slider.handleRect = handle.rectTransform;
			slider.targetGraphic = handle;
			// Keeps directional input from being captured by this slider.
			slider.navigation = new Navigation { mode = Navigation.Mode.None };
			slider.wholeNumbers = true;
			// Initial range only; LateUpdate replaces the maximum with the vanilla slider's
			// maximum.
			slider.minValue = 1f;
			slider.maxValue = 2f;
			// User moves reach the dialog only while it is active; the silent sets in LateUpdate
			// never fire this.
			slider.onValueChanged.AddListener(delegate (float v)
			{
				SplitDialog d = InventoryGui.instance?.m_splitDialog;
				if (d != null && d.IsActive) d.SliderValue = v;
			});

			// Split/Cancel go through the dialog's own methods so the game moves the stack
			// exactly as if the vanilla dialog had been used.
			PlateButton cancel = PlateButton.Create(split, "Cancel", new Vector2(110, 32),
				delegate { Invoke(mSplitCancel); }, 13);
			cancel.Eased = true;
			At((RectTransform)cancel.transform, 24f, 148f, 110f, 32f);
			RectTransform ok = PlateButton.Create(split, "Split", new Vector2(110, 32),
				delegate { Invoke(mSplitOk); }, 13).transform as RectTransform;
			ok.GetComponent<PlateButton>().Eased = true;
			At(ok, 246f, 148f, 110f, 32f);

			split.gameObject.SetActive(false);
		}

		/// <summary>
		/// Calls a private dialog method on whatever dialog is current; a failure is logged and
		/// swallowed, so the overlay keeps running.
		/// </summary>
		private static void Invoke(MethodInfo m)
		{
			SplitDialog d = InventoryGui.instance?.m_splitDialog;
			if (d != null && m != null)
			{
				try { m.Invoke(d, null); }
				catch (Exception e) { Plugin.Log.LogWarning("Split: " + e.Message); }
			}
		}

		private void LateUpdate()
		{
			InventoryGui gui = InventoryGui.instance;
			if (!On)
			{
				if (drag.gameObject.activeSelf) drag.gameObject.SetActive(false);
				if (split.gameObject.activeSelf) split.gameObject.SetActive(false);
				VanillaHider.Restore("Vanilla drag icon");
				VanillaHider.Restore("Vanilla split dialog");
				return;
			}

			// Drag item: a 44px copy of what the cursor holds, pinned near it.
			ItemDrop.ItemData item = InvBridge.DragItem;
			bool dragging = item != null;
			if (drag.gameObject.activeSelf != dragging) drag.gameObject.SetActive(dragging);
			if (dragging)
			{
				dragIcon.sprite = item.GetIcon();
				int amt = InvBridge.DragAmount;
				// A single item shows no count.
				dragAmount.text = amt > 1 ? amt.ToString() : "";
				drag.anchorMin = drag.anchorMax = new Vector2(0.5f, 0.5f);
				// With the pad active and a slot selected, the icon follows that slot; otherwise
				// it follows the mouse. Either way it is offset 18 right and 18 down from that
				// point.
				GameObject selected = InventoryPad.Active ? Pad.Selected : null;
				RectTransform vt = (RectTransform)transform;
				if (selected != null && selected.transform is RectTransform rr)
				{
					// Going from the slot's centre to world space and then into this overlay's
					// space keeps the position right even when the slot has a different parent or
					// scale.
					Vector3 w = rr.TransformPoint(rr.rect.center);
					drag.localPosition = (Vector2)vt.InverseTransformPoint(w) + new Vector2(18f, -18f);
				}
				else
				{
					drag.localPosition = UiUtil.ScreenToLocal(vt, Input.mousePosition) + new Vector2(18f, -18f);
				}
				PovHosted.KeepOnTop(drag);
				// The getter returns the vanilla drag object's RectTransform, or null when the
				// field or object is missing.
				VanillaHider.Hide("Vanilla drag icon",
					delegate { return fDragGo?.GetValue(gui) is GameObject g ? g.transform as RectTransform : null; });
			}
			else
			{
				VanillaHider.Restore("Vanilla drag icon");
			}

			// Split dialog: live values from the real vanilla component.
			SplitDialog sd = gui.m_splitDialog;
			// A missing dialog counts as not splitting, so the panel hides and the vanilla dialog
			// is restored.
			bool splitting = sd != null && sd.IsActive;
			if (split.gameObject.activeSelf != splitting) split.gameObject.SetActive(splitting);
			if (splitting)
			{
				VanillaHider.Hide("Vanilla split dialog",
					delegate { return sd.transform as RectTransform; });
				Slider ss = sd.m_splitSlider;
				// Assign max only when it differs. The value is lowered first without notifying, so a
				// smaller maximum never clamps it and fires the listener into the dialog.
				if (slider.maxValue != ss.maxValue) { slider.SetValueWithoutNotify(Mathf.Min(slider.value, ss.maxValue)); slider.maxValue = ss.maxValue; }
				// Whole-number steps differ by at least 1, so a gap over 0.5 means vanilla really
				// changed, for example 3 against 4; the silent set keeps that change from echoing
				// back through the listener.
				if (Mathf.Abs(slider.value - ss.value) > 0.5f) slider.SetValueWithoutNotify(ss.value);
				// Shows, for example, "3 / 10".
				splitAmount.text = (int)ss.value + " / " + (int)ss.maxValue;
				// An empty sprite is shown as nothing, never a white placeholder.
				Image si = fSplitIcon?.GetValue(sd) as Image;
				// When the icon field or image is missing, the sprite is cleared and the icon is
				// hidden.
				splitIcon.sprite = si != null ? si.sprite : null;
				splitIcon.enabled = splitIcon.sprite != null;
				TMP_Text sn = fSplitName?.GetValue(sd) as TMP_Text;
				// When the name field cannot be read, the previous name stays.
				if (sn != null) splitName.text = sn.text;
			}
			else
			{
				VanillaHider.Restore("Vanilla split dialog");
			}
		}
	}
}
