/*
 * Shows one shared window for setting up how a machine trades items with nearby chests: input and
 * output tick boxes, a reach slider, and per-chest links. Open builds the window once under
 * Jotunn's front GUI, binds it to a machine and calls Rebuild. Rebuild destroys every row and
 * stacks new ones top-down; each row builder takes the current y and returns the next one. Toggles
 * and the slider read and write Machines directly, so the only value the window caches is the
 * reach the chest list was built for. Update closes the window when the machine is gone or Escape
 * is pressed, and rebuilds once the reach changes and the mouse is up. Open sets the "machine"
 * InputHold, and Close clears it.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static CydaDor.AppearanceWindow;

namespace CydaDor;

// The management window of a smelter, kiln, fermenter, cooking station, beehive or sap collector (AltPlace +
// Use): which of its inputs it takes from nearby chests, which of its outputs it puts into them, how far it
// reaches, and which chests it keeps to (none ticked: every chest in range). Everything is what Machines
// stores on the machine itself.
public class MachineWindow : MonoBehaviour
{
  /// <summary>
  /// The single instance, built on the first Open and reused afterwards; Close only hides it.
  /// </summary>
  static MachineWindow inst;
  public static bool IsOpen => inst != null && inst.gameObject.activeSelf;

  /// <summary>
  /// Layout in UI units: a 620×640 window with 20 padding and 36 per row, which leaves rows W - 2P
  /// = 580 wide.
  /// </summary>
  const float W = 620, H = 640, P = 20, RowH = 36;
  MonoBehaviour machine;
  RectTransform frame, content;
  ScrollRect scroll;
  TMP_Text title;
  /// <summary>
  /// The reach the chest list was built for. Update rebuilds when the stored reach moves more than
  /// 0.01 away from it.
  /// </summary>
  float builtRange = -1f;
  /// <summary>
  /// Both fields point into the current range row. Rebuild nulls them before building, so Update
  /// never writes to a row that is being destroyed.
  /// </summary>
  Slider rangeModel;
  TMP_Text rangeNum;

  // pad: opened from the controller, so the first control takes the focus.
  public static void Open(MonoBehaviour machine, bool pad)
  {
    // Gives up silently when there is no machine or Jotunn's front GUI does not exist yet.
    if (machine == null) return;
    var gui = GUIManager.CustomGUIFront;
    if (gui == null) return;
    if (inst == null)
    {
      var go = new GameObject("CydaDor_Machine", typeof(RectTransform));
      var r = (RectTransform)go.transform;
      r.SetParent(gui.transform, false);
      UiRoot.FitToGuiScale(r);
      inst = go.AddComponent<MachineWindow>();
      using (Appearance.Use(UiPart.Windows)) inst.Build(r);
    }
    inst.machine = machine;
    inst.gameObject.SetActive(true);
    // Last sibling draws on top of the other GUI under the same parent.
    inst.transform.SetAsLastSibling();
    inst.Rebuild();
    InputHold.Set("machine", true);
    if (pad && inst.content.childCount > 0) Pad.Focus(inst.content.GetChild(0).gameObject);
  }

  public static void Close()
  {
    // Does nothing when the window is not shown.
    if (!IsOpen) return;
    inst.gameObject.SetActive(false);
    inst.machine = null;
    InputHold.Set("machine", false);
  }

  void Build(RectTransform host)
  {
    // A 30% black overlay over the whole host that takes raycasts, so clicks outside the frame do
    // not reach what lies behind it.
    var dim = UiUtil.NewImage("Dim", host, new Color(0f, 0f, 0f, 0.3f));
    UiUtil.Stretch(dim.rectTransform);
    dim.raycastTarget = true;
    frame = UiUtil.NewRect("Window", host);
    frame.pivot = frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
    frame.sizeDelta = new Vector2(W, H);
    WindowB.Build(frame, new Vector2(W, H));
    Pad.Add(host, () => IsOpen, Close);
    Pad.HintsBox(host, () => frame);
    title = UiUtil.NewText("Title", frame, 18, UiStyle.Hover, TextAnchor.MiddleLeft, default, true);
    title.raycastTarget = false;
    // The title runs from the left padding to 90 short of the right padding, leaving room for the
    // 80-wide Close button at x = 620 - 20 - 80 = 520.
    At(title.rectTransform, P, 14, W - P * 2 - 90, 28);
    At((RectTransform)PlateButton.Create(frame, "Close", new Vector2(80, 26), Close, 12).transform, W - P - 80, 15, 80, 26);

    var view = UiUtil.NewRect("Rows", frame);
    // The view starts 56 below the top, under the title, and ends P above the bottom: 640 - 56 -
    // 20 = 564 tall.
    At(view, P, 56, W - P * 2, H - 56 - P);
    // A clear Image gives the viewport a raycast target, so wheel and drag scrolling also work
    // over the gaps between rows.
    var bg = view.gameObject.AddComponent<Image>();
    bg.color = Color.clear;
    bg.raycastTarget = true;
    view.gameObject.AddComponent<RectMask2D>();
    scroll = view.gameObject.AddComponent<ScrollRect>();
    content = UiUtil.NewRect("Content", view);
    // Content stretches across the top edge and grows downward from its top pivot; Rebuild sets
    // its height from the final y.
    content.anchorMin = new Vector2(0, 1);
    content.anchorMax = new Vector2(1, 1);
    content.pivot = new Vector2(0.5f, 1);
    content.offsetMin = content.offsetMax = Vector2.zero;
    scroll.content = content;
    scroll.viewport = view;
    scroll.horizontal = false;
    scroll.movementType = ScrollRect.MovementType.Clamped;
    scroll.scrollSensitivity = 30;
    SmoothScroll.On(scroll);
  }

  void Update()
  {
    // Unity's null check is also true for a destroyed machine, which closes the window.
    if (machine == null) { Close(); return; }
    if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
    float r = Machines.GetRange(machine);
    // Writes the stored reach into the slider only while the mouse is up and the gap exceeds 0.01,
    // so a drag in progress is not overridden.
    if (rangeModel != null && !Input.GetMouseButton(0) && Mathf.Abs(rangeModel.value - r) > 0.01f) rangeModel.SetValueWithoutNotify(r);
    if (rangeNum != null) rangeNum.text = r.ToString("0") + " m";
    // The chest list follows the reach once the slider is let go.
    if (Mathf.Abs(r - builtRange) > 0.01f && !Input.GetMouseButton(0)) Rebuild();
  }

  void Rebuild()
  {
    // Destroy takes effect at the end of the frame, so the old rows still exist while the new ones
    // are added.
    foreach (Transform t in content) Destroy(t.gameObject);
    rangeModel = null;
    rangeNum = null;
    if (machine == null) return;
    title.text = Machines.Name(machine);
    float y = 0;
    var ins = Machines.Inputs(machine);
    // A section appears only when the machine has inputs or outputs; a machine with no inputs
    // starts at the "Empty into" heading.
    if (ins.Count > 0)
    {
      y = Heading("Fill from nearby chests", y);
      foreach (var it in ins) y = ItemRow(it, true, y);
    }
    var outs = Machines.Outputs(machine);
    if (outs.Count > 0)
    {
      y = Heading("Empty into nearby chests", y);
      foreach (var it in outs) y = ItemRow(it, false, y);
    }
    y = Heading("Reach", y);
    y = RangeRow(y);
    // The chest list is fetched with exactly this reach, so Update can later tell when the list no
    // longer matches.
    builtRange = Machines.GetRange(machine);
    y = Heading("Chests", y);
    y = Note("With no chest ticked, every chest in reach is used.", y);
    var pos = machine.transform.position;
    var chests = Logistics.Nearby(pos, builtRange);
    if (chests.Count == 0) y = Note("No chest you may use is in reach.", y);
    var linksIn = Machines.Links(machine, true);
    var linksOut = Machines.Links(machine, false);
    // Whether a chest row shows the "Fill from" and/or "Empty into" toggle depends on whether the
    // machine has inputs and outputs at all.
    foreach (var c in chests) y = ChestRow(c, pos, linksIn, linksOut, ins.Count > 0, outs.Count > 0, y);
    // Adds a 12 margin below the last row. For example, 2 inputs, 1 output and 1 chest end at y =
    // 348, so content is 360 tall.
    content.sizeDelta = new Vector2(0, y + 12);
  }

  /// <summary>
  /// Adds an upper-case caption and a 1-unit rule 29 below y, and takes 36 of height in all.
  /// </summary>
  float Heading(string text, float y)
  {
    var h = UiUtil.NewText("Group", content, 12, ShapeArt.GoldBottom, TextAnchor.MiddleLeft, default, true);
    h.raycastTarget = false;
    h.characterSpacing = 8;
    h.text = text.ToUpperInvariant();
    At(h.rectTransform, 2, y + 6, 400, 20);
    var rule = UiUtil.NewImage("Rule", content, Color.white);
    rule.raycastTarget = false;
    rule.sprite = ShapeArt.HRule(W - P * 2, 1f);
    At(rule.rectTransform, 0, y + 29, W - P * 2, 1f);
    return y + 36;
  }

  float Note(string text, float y)
  {
    var t = UiUtil.NewText("Note", content, 12, UiStyle.Muted, TextAnchor.MiddleLeft, default, false);
    t.raycastTarget = false;
    t.text = text;
    At(t.rectTransform, 4, y, W - P * 2 - 8, 22);
    return y + 24;
  }

  float ItemRow(ItemDrop it, bool inputs, float y)
  {
    // The prefab name is the key Machines stores; the shown name is localised from the item data
    // when there is any.
    string prefab = it.name;
    var row = UiUtil.NewRect("Item " + prefab, content);
    At(row, 0, y, W - P * 2, RowH);
    var icon = UiUtil.NewImage("Icon", row, Color.white);
    icon.raycastTarget = false;
    icon.preserveAspect = true;
    icon.sprite = it.m_itemData != null ? it.m_itemData.GetIcon() : null;
    At(icon.rectTransform, 4, 3, 30, 30);
    string name = it.m_itemData != null ? Localization.instance.Localize(it.m_itemData.m_shared.m_name) : prefab;
    var kt = KitToggle.Create(row, name, (System.Func<Toggle>)null);
    // Getter and setter query Machines on every call, so the toggle follows the stored list; the
    // captured inputs flag picks the input or output list.
    kt.Get = () => machine != null && Machines.Get(machine, inputs).Contains(prefab);
    kt.Set = v => { if (machine != null) Machines.Set(machine, inputs, prefab, v); };
    At((RectTransform)kt.transform, 42, 4, W - P * 2 - 50, 28);
    return y + RowH;
  }

  float RangeRow(float y)
  {
    var row = UiUtil.NewRect("Range", content);
    At(row, 0, y, W - P * 2, RowH);
    var holder = UiUtil.NewRect("Model", row);
    holder.sizeDelta = Vector2.zero;
    // The zero-size holder carries the Slider that keeps the value; the visible control comes from
    // SettingsWindow.Mirror.
    rangeModel = holder.gameObject.AddComponent<Slider>();
    rangeModel.minValue = 2f;
    rangeModel.maxValue = 50f;
    // Whole numbers from 2 to 50, so the reach moves in 1-metre steps.
    rangeModel.wholeNumbers = true;
    rangeModel.SetValueWithoutNotify(Machines.GetRange(machine));
    // Each drag step stores the reach at once, while the chest list follows only after release,
    // through Update.
    rangeModel.onValueChanged.AddListener(v => { if (machine != null) Machines.SetRange(machine, v); });
    var ks = SettingsWindow.Mirror(row, rangeModel);
    At((RectTransform)ks.transform, 4, 8, W - P * 2 - 90, 20);
    rangeNum = UiUtil.NewText("Value", row, 14, UiStyle.Selected, TextAnchor.MiddleRight, default, true);
    rangeNum.raycastTarget = false;
    At(rangeNum.rectTransform, W - P * 2 - 80, 6, 76, 24);
    return y + RowH;
  }

  float ChestRow(Container c, Vector3 from, HashSet<ZDOID> linksIn, HashSet<ZDOID> linksOut, bool ins, bool outs, float y)
  {
    var nv = Logistics.View(c);
    // A chest without a valid network view is skipped and takes no row space.
    if (nv == null || !nv.IsValid()) return y;
    // The ZDO uid is the key the chest has in the machine's link sets.
    ZDOID id = nv.GetZDO().m_uid;
    var row = UiUtil.NewRect("Chest", content);
    At(row, 0, y, W - P * 2, RowH);
    var t = UiUtil.NewText("Name", row, 14, UiStyle.Rest, TextAnchor.MiddleLeft, default, false);
    t.raycastTarget = false;
    t.textWrappingMode = TextWrappingModes.NoWrap;
    t.overflowMode = TextOverflowModes.Ellipsis;
    // Shows the distance rounded to whole metres, in grey rich text, after the display name.
    t.text = ChestNames.Display(c) + "  <color=#8a8f94>" + Vector3.Distance(from, c.transform.position).ToString("0") + " m</color>";
    At(t.rectTransform, 4, 6, W - P * 2 - 300, 24);
    // In the 580-wide row, the link toggles start at x = 290; "Empty into" moves 150 to the right
    // only when "Fill from" is shown.
    float x = W - P * 2 - 290;
    if (ins) { Link(row, "Fill from", true, id, x); x += 150; }
    if (outs) Link(row, "Empty into", false, id, x);
    return y + RowH;
  }

  void Link(RectTransform row, string label, bool inputs, ZDOID id, float x)
  {
    var kt = KitToggle.Create(row, label, (System.Func<Toggle>)null);
    // Reads the live link set from Machines on every query rather than a snapshot.
    kt.Get = () => machine != null && Machines.Links(machine, inputs).Contains(id);
    kt.Set = v => { if (machine != null) Machines.SetLink(machine, inputs, id, v); };
    At((RectTransform)kt.transform, x, 4, 140, 28);
  }
}
