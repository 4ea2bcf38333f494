/*
 * Provides a gamepad keyboard that types straight into a TMP_InputField. Tick, called from
 * outside, does one of two things. If the keyboard is open, it handles the Y, X and Start
 * shortcuts and closes the keyboard when the field disappears. Otherwise it opens the keyboard,
 * either for the game's TextInput popup or for a field that gained focus soon after an A press.
 * Show builds the UI once and places it, and Close releases the field and records closedAt and
 * closedFrame. Both the reopen delay in Tick and the Quiet patch, which resets ZInput's joystick
 * buttons, depend on those two values.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
  /// <summary>
  /// On-screen keyboard for typing into text fields with a gamepad.
  ///
  /// It opens when a text field is focused shortly after A was pressed on the pad, or when the
  /// game's text input popup appears while the pad is in use. While it is open, the pad's own
  /// joystick buttons are reset in ZInput so the game does not react to them as well.
  /// </summary>
  internal static class PadKeyboard
  {
    /// <summary>
    /// The widest row, with 10 keys, sets the keyboard's width in Build. Every row is centred on
    /// that width.
    /// </summary>
    private static readonly string[] Rows = { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm" };
    /// <summary>
    /// Shift is a one-shot modifier. It starts on so that the first letter comes out as a capital.
    /// </summary>
    private static bool shift = true;
    /// <summary>
    /// Tick refuses to open again until 0.3s after this time. Starting at -1 lets the keyboard open
    /// right away.
    /// </summary>
    private static float closedAt = -1f;
    private static RectTransform root;
    private static TMP_InputField target;
    private static bool caps, open, forPopup, popupSeen;
    private static bool showPopup;
    /// <summary>
    /// K is the key size and G the gap between keys, so each key takes a step of 44 units.
    /// </summary>
    private const float K = 40f, G = 4f;

    /// <summary>
    /// Time of the last A press. A focused field only opens the keyboard within 0.5s of it, and -10
    /// means no recent press.
    /// </summary>
    private static float lastA = -10f;
    /// <summary>
    /// Quiet keeps resetting the joystick buttons until two frames after this frame.
    /// </summary>
    private static int closedFrame = -10;

    /// <summary>
    /// Holds each command button with its name and icon token, which Relabel uses to rebuild the
    /// label.
    /// </summary>
    private static readonly List<(RuneButton,string,string)> commands = new List<(RuneButton, string, string)>();

    private static readonly List<(RuneButton,char)> letters = new List<(RuneButton, char)>();

    // Whether the keyboard is showing for a field.
    public static bool Open
    {
      get
      {
        // The open flag alone is not enough, because the root can be hidden or the target can be
        // cleared.
        return open && root != null && root.gameObject.activeSelf && target != null;
      }
    }
    /// <summary>
    /// Inner margin between the panel's edge and the keys.
    /// </summary>
    const float Pad_ = 14f;

    public static void Tick()
    {
      try
      {
        if (Open)
        {
          // Closes the keyboard if the field is hidden or the pad is no longer the active input.
          if (!target.gameObject.activeInHierarchy || !Pad.Using) { Close(); return; }
          var es = UnityEngine.EventSystems.EventSystem.current;
          // A selection outside the keyboard is dropped on every tick, so only the keyboard's own
          // buttons stay selected.
          if (es != null && es.currentSelectedGameObject != null
              && !es.currentSelectedGameObject.transform.IsChildOf(root))
            es.SetSelectedGameObject(null);
          // Because this is an else-if chain, at most one shortcut acts per tick, and Y wins over
          // X and Start.
          if (Pad.Down(RhPad.Button.Y)) Delete();
          else if (Pad.Down(RhPad.Button.X)) Type(' ');
          else if (Pad.Down(RhPad.Button.Start)) Done();
          return;
        }

        var p = TextInput.instance;
        bool popup = p != null && p.m_panel != null && p.m_panel.activeInHierarchy && p.m_inputField != null;
        // popupSeen resets only when the popup goes away, so each appearance of the popup opens
        // the keyboard at most once.
        if (!popup) popupSeen = false;
        else if (!popupSeen && Pad.Using && Time.unscaledTime > closedAt + 0.3f)
        {
          popupSeen = true;
          // Deactivating the field stops it from collecting text. showPopup tells Show that this
          // opening is for the popup.
          p.m_inputField.DeactivateInputField();
          showPopup = true;
          Show(p.m_inputField);
          return;
        }

        if (Pad.Down(RhPad.Button.A)) lastA = Time.unscaledTime;
        // A press at t=10.0 followed by focus at t=10.3 opens the keyboard, but focus at t=10.6
        // does not. Any opening also needs 0.3s to have passed since the last close.
        if (!Pad.Using || Time.unscaledTime < closedAt + 0.3f || Time.unscaledTime > lastA + 0.5f) return;

        var cur = EventSystem.current;
        var go = cur != null ? cur.currentSelectedGameObject : null;
        var field = go != null ? go.GetComponent<TMP_InputField>() : null;
        if (field == null || !field.isFocused || !field.interactable) return;

        // Clearing the time means the same A press cannot reopen the keyboard after it closes.
        lastA = -10f;
        field.DeactivateInputField();
        Show(field);
      }
      catch (Exception e)
      {
        Plugin.Log.LogWarning("Controller keyboard: " + e.Message);
        // Any failure inside Tick is logged and the keyboard is shut.
        Close();
      }
    }

    /// <summary>
    /// Runs after every ZInput.Update and clears the joystick button state, so the game does not
    /// see presses meant for the keyboard.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "Update")]
    private static class Quiet
    {
      private static void Postfix()
      {
        // If the keyboard closed on frame 100, buttons are still reset on frames 101 and 102 and
        // skipped from frame 103. ToolPicker.Quiet also keeps the reset going.
        if (!open && Time.frameCount > closedFrame + 2 && !ToolPicker.Quiet) return;
        try
        {
          // Button names are read by reflection from ZInput's private m_instance.m_buttons,
          // keeping keys that start with "Joy". If nothing is found, joy stays null and the lookup
          // is retried on the next call.
          if (joy == null)
          {
            var obj = Traverse.Create(typeof(ZInput)).Field("m_instance").GetValue();
            var buttons = obj == null ? null : Traverse.Create(obj).Field("m_buttons").GetValue() as System.Collections.IDictionary;
            if (buttons == null) return;
            var joys = new System.Collections.Generic.List<string>();
            foreach (var key in buttons.Keys)
            {
              string name = key as string;
              if (name != null && name.StartsWith("Joy")) joys.Add(name);
            }
            joy = joys.ToArray();
          }
          foreach (var name in joy) ZInput.ResetButtonStatus(name);
        }
        catch (Exception e) { RhSafe.Swallowed(e); }
      }
    }

    private static void Show(TMP_InputField f)
    {
      target = f;
      if (root == null && !Build()) return;
      // Shift starts on only when caps is off and the field is empty.
      shift = !caps && string.IsNullOrEmpty(f.text);
      // The popup flag is used up here, so a later opening for a plain field does not inherit it.
      forPopup = showPopup;
      showPopup = false;
      Relabel();
      root.gameObject.SetActive(true);
      root.SetAsLastSibling();
      Place();
      open = true;
      // Registers the keyboard with Pad, using Open as its liveness test and Back as the back
      // action.
      Pad.Add(root, () => Open, Back);
      // A negative direction toggles shift. Any other direction toggles caps and clears shift.
      Pad.SubTabs(root, d => { if (d < 0) shift = !shift; else { caps = !caps; shift = false; } Relabel(); }, "Shift / Caps");
      Pad.Hints(root, null, "{X} Space     {Y} Delete     {Start} Done");
    }

    // Confirm the typed text; for the game's popup, its own Enter handler runs after closing.
    private static void Done()
    {
      // forPopup is read before Close, because Close clears it.
      bool popup = forPopup;
      Close();
      if (popup && TextInput.instance != null && TextInput.instance.m_panel.activeInHierarchy)
        TextInput.instance.OnEnter();
    }

    private static void Back()
    {
      bool popup = forPopup;
      Close();
      if (popup && TextInput.instance != null && TextInput.instance.m_panel.activeInHierarchy)
        TextInput.instance.OnCancel();
    }

    private static void Close()
    {
      // Release the field so it stops collecting text the keyboard never handed it.
      if (target != null) target.DeactivateInputField();
      // closedAt and closedFrame drive the reopen delay in Tick and the grace frames in Quiet.
      open = false; target = null; forPopup = false;
      closedAt = Time.unscaledTime;
      closedFrame = Time.frameCount;
      var es = EventSystem.current;
      if (es != null) es.SetSelectedGameObject(null);
      if (root != null) root.gameObject.SetActive(false);
    }

    private static bool Build()
    {
    Transform host = UiRoot.Instance != null ? UiRoot.Instance.transform
      : Jotunn.Managers.GUIManager.CustomGUIFront != null ? Jotunn.Managers.GUIManager.CustomGUIFront.transform : null;
    // With no host the keyboard cannot be built, and Show returns without opening.
    if (host == null) return false;
    // Worked sizes: innerW = 10*44-4 = 436, and keysH = 5*44-4 = 216 for four rows plus the
    // command row. That gives dw = 464 and dh = 244.
    float innerW = Rows[0].Length * (K + G) - G;
    float keysH = (Rows.Length + 1) * (K + G) - G;
    float dw = innerW + Pad_ * 2;
    float dh = keysH + Pad_ * 2;

    root = UiUtil.NewRect("rhui_PadKeyboard", host);
    root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
    root.sizeDelta = new Vector2(dw, dh);
    var canvas = root.gameObject.AddComponent<Canvas>();
    canvas.overrideSorting = true;
    // The keyboard's own canvas with a high sorting order draws it above other canvases.
    canvas.sortingOrder = 32500;
    root.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();

    root.gameObject.AddComponent<AppearancePart>().Part = UiPart.Windows;
    using (Appearance.Use(UiPart.Windows))
    {
      UiParts.Panel(root);
      RoundBackdrop.Add(root);
      for (int ri = 0; ri < Rows.Length; ri++)
      {
        string row = Rows[ri];
        float rw = row.Length * (K + G) - G;
        // For "zxcvbnm", rw = 7*44-4 = 304 and x = (464-304)/2 = 80.
        float x = (dw - rw) / 2f;
        for (int ci = 0; ci < row.Length; ci++)
        {
          char ch = row[ci];
          // ch is declared inside the loop, so each closure captures its own character.
          var k = RuneButton.Create(root, ch.ToString(), new Vector2(K, K), () => Type(ch));
          UiParts.Place(k.transform as RectTransform,
            new Vector2(0, 1), new Vector2(x + ci * (K + G), -Pad_ - ri * (K + G)), new Vector2(K, K));
          // Only letters are relabelled, so digit keys never change.
          if (char.IsLetter(ch)) letters.Add((k, ch));
        }
      }

      // Each command shows its name together with the controller button that triggers it.
      float ly = -Pad_ - Rows.Length * (K + G);
      string[] names = { "Shift", "Caps", "Space", "Delete", "Done" };
      string[] icons = { "{LB}", "{RB}", "{X}", "{Y}", "{Start}" };
      // The five commands share the inner width minus four gaps: (436-16)/5 = 84 each.
      float w = (innerW - 4 * G) / 5f;
      Action[] act = { () => { shift = !shift; Relabel(); }, () => { caps = !caps; shift = false; Relabel(); },
        () => Type(' '), Delete, Done };
      for (int i = 0; i < 5; i++)
      {
        var cmd = RuneButton.Create(root, names[i], new Vector2(w, K), act[i]);
        UiParts.Place(cmd.transform as RectTransform, new Vector2(0, 1), new Vector2(Pad_ + i * (w + G), ly), new Vector2(w, K));
        // The Shift and Caps buttons show as selected while their toggle is on.
        if (i == 0) cmd.Selected = () => shift;
        if (i == 1) cmd.Selected = () => caps;
        commands.Add((cmd, names[i], icons[i]));
      }
    }
    root.gameObject.SetActive(false);
    return true;
    }

    // Letters follow the existing shift x caps rule; punctuation never changes.
    private static void Relabel()
    {
      // Letters are uppercase when exactly one of shift and caps is on. With both on, they are
      // lowercase.
      bool upper = shift != caps;
      foreach (var (b, ch) in letters)
        if (b != null) b.SetText((upper ? char.ToUpperInvariant(ch) : ch).ToString());

      var sprites = Pad.IconSprites();
      foreach (var (b, name, icon) in commands)
        if (b != null)
        {
          b.SetSprites(sprites);
          // Without icon sprites, the button token is shown as text from Pad.Say.
          b.SetText(name + "\n<size=80%>" + (sprites != null ? Pad.Icon(icon) : Pad.Say(icon)) + "</size>");
        }
    }

    // Placed below the field - its panel when it is the game's popup - or above it when there
    // is no room below, centred on it horizontally and clamped to the screen.
    private static void Place()
    {
      var p = (RectTransform)root.parent;
      var field = (forPopup && TextInput.instance != null && TextInput.instance.m_panel != null
        ? TextInput.instance.m_panel.transform : target.transform) as RectTransform;
      if (field == null) return;
      Vector3[] fc = new Vector3[4];
      field.GetWorldCorners(fc);
      var fr = field.GetComponentInParent<Canvas>()?.rootCanvas;
      // Overlay canvases map to the screen with a null camera.
      var fcam = fr != null && fr.renderMode != RenderMode.ScreenSpaceOverlay ? fr.worldCamera : null;
      Vector2 fLow = RectTransformUtility.WorldToScreenPoint(fcam, fc[0]);
      Vector2 fHigh = RectTransformUtility.WorldToScreenPoint(fcam, fc[2]);

      var pr = p.GetComponentInParent<Canvas>()?.rootCanvas;
      var pcam = pr != null && pr.renderMode != RenderMode.ScreenSpaceOverlay ? pr.worldCamera : null;
      Vector3[] kc = new Vector3[4];
      root.GetWorldCorners(kc);
      Vector2 kLow = RectTransformUtility.WorldToScreenPoint(pcam, kc[0]);
      Vector2 kHigh = RectTransformUtility.WorldToScreenPoint(pcam, kc[2]);

      // The 10-unit gap is scaled by the canvas scale factor, so it is measured in screen pixels.
      float scale = pr != null ? pr.scaleFactor : 1f;
      float dh = Mathf.Abs(kHigh.y - kLow.y), dw = Mathf.Abs(kHigh.x - kLow.x);
      float gap = 10f * scale;
      // y is the keyboard's centre. With the field's bottom at 100, a gap of 10 and dh of 244, y =
      // 100-10-122 = -32. Its bottom edge would then sit at -154, so the keyboard moves above the
      // field.
      float y = fLow.y - gap - dh / 2f;                      // below the panel...
      if (y - dh / 2f < 0) y = fHigh.y + gap + dh / 2f;      // ...or above it
      float x = Mathf.Clamp((fLow.x + fHigh.x) / 2f, dw / 2f, Screen.width - dw / 2f);
      y = Mathf.Clamp(y, dh / 2f, Screen.height - dh / 2f);
      Vector2 local;
      RectTransformUtility.ScreenPointToLocalPointInRectangle(p, new Vector2(x, y), pcam, out local);
      root.anchoredPosition = local;
    }

    private static void Type(char ch)
    {
      if (target == null) return;
      string cur = target.text ?? "";
      // A characterLimit of 0 means no limit. At the limit, key presses are ignored.
      if (target.characterLimit > 0 && cur.Length >= target.characterLimit) return;
      if (char.IsLetter(ch))
      {
        ch = (shift != caps) ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch);
        if (shift) { shift = false; Relabel(); }    // one-shot, like a phone keyboard
      }
      // Characters are always appended at the end, whatever the caret position.
      target.text = cur + ch;
    }

    private static void Delete()
    {
      if (target == null || string.IsNullOrEmpty(target.text)) return;
      // Removes only the last character.
      target.text = target.text.Substring(0, target.text.Length - 1);
      if (target.text.Length == 0 && !shift && !caps) { shift = true; Relabel(); }   // an empty field wants a capital
    }

    // Names of ZInput's joystick buttons, collected once.
    private static string[] joy;
  }
}
