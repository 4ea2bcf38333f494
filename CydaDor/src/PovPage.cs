using HarmonyLib;
using UnityEngine;
using Valheiman.Api;
// The page switches the strip's tab bar talks to: opening one closes the other and any
// other strip page.
namespace CydaDor {
    public static class PovPage {
        public static bool Open;
        public static bool Loot;            // filtered loot
        /// <summary>
        /// Nothing shows while PovBridge is inactive, even with a flag set.
        /// </summary>
        public static bool Showing => (Open || Loot) && PovBridge.Active;
        /// <summary>
        /// Opening either page closes the other and every other strip page. Closing leaves them
        /// alone.
        /// </summary>
        public static void Toggle() { Open = !Open; if(Open) { Loot = false; StripPages.Close(); } }
        public static void ToggleLoot() { Loot = !Loot; if(Loot) { Open = false; StripPages.Close(); } }
    }
}
