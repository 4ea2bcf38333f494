using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace CydaDor
{
    /// <summary>
    /// True on the frame a shortcut's main key goes down while all its modifiers are held.
    /// </summary>
    public static class Keys
    {
        public static bool Down(KeyboardShortcut k)
        {
            // A shortcut with no main key never fires, and with no modifiers only the main key
            // counts. Extra held keys are not checked.
            return k.MainKey != KeyCode.None
                && Input.GetKeyDown(k.MainKey)
                && k.Modifiers.All(Input.GetKey);
        }
    }
}
