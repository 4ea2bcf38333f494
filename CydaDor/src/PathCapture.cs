/*
 * Runs as a temporary component on a PlateButton to rebind one Eldenheim key entry. Only one
 * capture exists at a time: Begin first finishes any current capture. Finish restores the button's
 * text from the entry, clears the static slot and destroys the component. Disabling the host also
 * ends the capture through OnDisable.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace CydaDor
{
    // Waits for a key, then stores its Valheim path in the entry. Esc cancels,
    // backspace resets to the default.
    public class PathCapture : MonoBehaviour
    {
        static PathCapture active;
        PlateButton button;
        ConfigEntry<string> entry;
        int startFrame;

        public static void Begin(PlateButton b, ConfigEntry<string> e)
        {
            if (active != null)
                active.Finish();
            active = b.gameObject.AddComponent<PathCapture>();
            active.button = b;
            active.entry = e;
            active.startFrame = Time.frameCount;
            b.SetText("Press a key");
        }

        void Finish()
        {
            if (button != null)
                button.SetText(EldenheimKeys.Display(entry.Value));
            if (active == this)
                active = null;
            Destroy(this);
        }

        void OnDisable()
        {
            if (active == this)
                Finish();
        }

        void Update()
        {
            // Ignores the start frame and the one after it, so the input that started capture
            // isn't taken as the binding. Starting at frame 100, keys are read from frame 102
            // onward.
            if (Time.frameCount <= startFrame + 1 || !Input.anyKeyDown)
                return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Finish();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                // Backspace writes the entry's default value, cast to string.
                entry.Value = (string)entry.DefaultValue;
                Finish();
                return;
            }
            // Keyboard keys and mouse buttons only; joystick buttons are left out.
            foreach (KeyCode code in Enum.GetValues(typeof(KeyCode)))
                if (code != KeyCode.None && (int)code < (int)KeyCode.JoystickButton0 && Input.GetKeyDown(code))
                {
                    string path = EldenheimKeys.KeyPath(code);
                    if (!string.IsNullOrEmpty(path))
                    {
                        entry.Value = path;
                        Finish();
                        return;
                    }
                }
        }
    }
}
