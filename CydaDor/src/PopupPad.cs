using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {
internal static class PopupPad {
 static readonly AccessTools.FieldRef<UnifiedPopup> instance = RhSafe.StaticFieldRef<UnifiedPopup>(typeof(UnifiedPopup), "instance", "CydaDor\\Controls\\PopupPad.cs", 15);
 static readonly AccessTools.FieldRef<UnifiedPopup, GameObject> parentRef =
RhSafe.FieldRef<UnifiedPopup, GameObject>("popupUIParent", "CydaDor\\Controls\\PopupPad.cs", 16);
 static bool shown;
 static Canvas canvas;
 const int Layer = 32450;

 static PropertyInfo trashOpen; // PassiveTree's trash mode flag, resolved by name; null when that mod is absent

 public static void Tick() {
 // If IsVisible throws, the popup is treated as hidden.
 bool vis; try { vis = UnifiedPopup.IsVisible(); } catch { vis = false; }
 // Acts only when visibility changes, not on every frame.
 if (vis == shown) return;
 shown = vis;

 GameObject pg = null;
 try {
 UnifiedPopup inst = instance();
 if (inst != null) pg = parentRef(inst);
 } catch (Exception ex) { RhSafe.Swallowed(ex, "CydaDor\\Controls\\PopupPad.cs", 29, "Tick"); }
 if (pg == null) return;

 // The override is switched off on hide, so the popup's parent isn't left above other screens
 // between dialogs.
 if (!vis) { // Put the resting order back - the popup lives on for the
 // whole session.
 if (canvas != null) canvas.overrideSorting = false;
 return;
 }

 // Override sorting needs a Canvas of its own. The raycaster lets clicks reach the buttons under
 // that canvas.
 canvas = pg.GetComponent<Canvas>() ?? pg.AddComponent<Canvas>();
 if (pg.GetComponent<GraphicRaycaster>() == null)
  pg.AddComponent<GraphicRaycaster>();
 canvas.overrideSorting = true;
 // A very high order draws the dialog above the other screens.
 canvas.sortingOrder = Layer;

 // Back goes to the popup's own decline - or, failing that, to its
   // only interactable button
   Pad.Add((RectTransform)pg.transform, () => {
    try { return UnifiedPopup.IsVisible(); } catch { return false; }
   }, () => No(pg), null,
   () => Start(pg)); }

 /// <summary>
 /// The initial controller selection: "ButtonYes" only while the PassiveTree trash popup is open,
 /// otherwise null.
 /// </summary>
 static GameObject Start(GameObject pg) {
  try {
  // The lookup is cached once found. While the mod is absent it is retried on each call.
  if (trashOpen == null) {
  Type t = AccessTools.TypeByName("PassiveTree.UI.TrashMode");
  trashOpen = t != null ? AccessTools.Property(t, "PopupOpen") : null; }
  if (trashOpen != null && trashOpen.GetValue(null) is bool o && o)
  foreach (Button b in pg.GetComponentsInChildren<Button>(false))
  if (b != null && b.name == "ButtonYes" && b.interactable) return b.gameObject;
  } catch (Exception e2) { RhSafe.Swallowed(e2, "CydaDor\\Controls\\PopupPad.cs", 48, "Start"); }
  return null; }

 /// <summary>
 /// The first interactable button whose trimmed, lower-cased text is "no" or "back", or contains
 /// "cancel", is clicked.
 /// </summary>
 static void No(GameObject pg) {
 // Pick the decline: a 'no', 'cancel' or 'back' button
 Button lone = null; int n = 0;
 foreach (Button b in pg.GetComponentsInChildren<Button>(false)) {
 if (b == null || !b.interactable) continue;
 n++; lone = b;
 TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
 string s = (t != null ? t.text.ToLowerInvariant() : "").Trim();
 if (s == "no" || s.Contains("cancel") || s == "back") {
 b.onClick.Invoke(); return;
 }
 }
 // With two or more buttons and no match, Back does nothing.
 if (n == 1 && lone != null) lone.onClick.Invoke(); // a dialog with only its own way out
}
 }
}
