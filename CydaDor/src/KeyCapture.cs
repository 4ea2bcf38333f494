/*
 * Turns a settings button into a one-shot key recorder. Begin attaches a KeyCapture to the button
 * and shows a prompt. Update then waits for the next key press and writes it, with any modifiers
 * held, into the config entry, or clears the entry, or keeps it. Finish puts the entry's current
 * value back on the button and removes the component. The static active field keeps at most one
 * capture running.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace CydaDor
{
    // Click a key button in the settings window and the next key you press becomes
    // the new one. Escape leaves it alone, Backspace clears it.
    public class KeyCapture : MonoBehaviour
    {
        static KeyCapture active;

        PlateButton button;
        ConfigEntry<KeyboardShortcut> entry;

        public static void Begin(PlateButton b, ConfigEntry<KeyboardShortcut> e)
        {
            // Ending the earlier capture first restores its button's label, so two buttons never
            // both read Press a key.
            if (active != null) active.Finish();
            active = b.gameObject.AddComponent<KeyCapture>();
            active.button = b;
            active.entry = e;
            b.SetText("Press a key");
        }

        void Finish()
        {
            if (button != null) button.SetText(entry.Value.ToString());
            if (active == this) active = null;
            Destroy(this);
        }

        void OnDisable()
        {
            // Leaving the page should not leave the button stuck on "Press a key".
            if (active == this) Finish();
        }

        void Update()
        {
            if (!Input.anyKeyDown) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { Finish(); return; }
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                entry.Value = KeyboardShortcut.Empty;
                Finish();
                return;
            }
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                // Left and right click are skipped so the click that opened the capture is not
                // recorded, and a modifier on its own never becomes the key.
                if (k == KeyCode.None || k == KeyCode.Mouse0 || k == KeyCode.Mouse1
                    || Array.IndexOf(Mods, k) >= 0 || !Input.GetKeyDown(k)) continue;
                // Every modifier still held at that moment is stored with the key, so pressing F
                // while holding Left Shift gives Shift+F.
                KeyCode[] held = Array.FindAll(Mods, Input.GetKey);
                entry.Value = new KeyboardShortcut(k, held);
                Finish();
                return;
            }
        }

        static readonly KeyCode[] Mods =
        {
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift,
            KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand,
            KeyCode.RightCommand, KeyCode.LeftMeta, KeyCode.RightMeta,
        };
    }
}
