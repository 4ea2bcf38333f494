using TMPro;
using UnityEngine;

namespace CydaDor
{
    /// Translation for this mod's own literals, through the shared core dictionary.
    public static class Loc
    {
        /// <summary>
        /// Passes through to the shared core dictionary.
        /// </summary>
        public static bool Active
        {
            get { return RuneheimCore.RhLoc.Active; }
        }

        public static string T(string en)
        {
            return RuneheimCore.RhLoc.T(en);
        }

        /// Shrinks a non-wrapping or clipped text to fit when the language is not English;
        /// texts that already auto-size are left alone.
        public static void FitAny(TMP_Text t)
        {
            // English and auto-sizing texts need no shrinking.
            if (t == null || t.enableAutoSizing || RuneheimCore.RhLoc.Language == "English")
            {
                return;
            }
            // Only texts that cannot wrap, or that clip with an ellipsis or truncation, lose
            // characters when a translation runs longer.
            if (t.textWrappingMode == TextWrappingModes.NoWrap
                || t.overflowMode == TextOverflowModes.Ellipsis
                || t.overflowMode == TextOverflowModes.Truncate)
            {
                RuneheimCore.RhLoc.Fit(t, t.fontSize);
            }
        }
    }
}
