using UnityEngine;

namespace CydaDor
{
    // One switch for everything the user sees. It selects the own drawn look by default,
    // Path of Valheim's look while that theme is active, and the Elden Ring look when it is chosen.
    public static class UiLook
    {
        /// <summary>
        /// Current checks Path of Valheim before Elden, so Pov wins when both are active. Bars
        /// turns Pov back into Runeheim.
        /// </summary>
        public const int Runeheim = 0;
        public const int Pov = 1;
        public const int Elden = 2;

        /// <summary>The look everything is drawn in at this moment.</summary>
        public static int Current { get { return PovTheme.Active ? Pov : EldenTheme.Active ? Elden : Runeheim; } }

        /// <summary>How bars draw right now: like everything else, except that under Path of Valheim
        /// they keep the own look.</summary>
        public static int Bars { get { return Current != Pov ? Current : Runeheim; } }
    }
}
