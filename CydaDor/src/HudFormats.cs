/*
 * Binds the player's HUD format picks to a BepInEx config file and turns raw game values into
 * display strings for vitals, status and food timers, large numbers and the minimap day and clock.
 * Each formatter reads its entry on every call and falls back to the default look when an entry is
 * still null before Init, or when the Path of Valheiman theme is inactive. A change to any setting
 * in the "HUD formats" section raises Version.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace CydaDor
{
    // The player's own pick of how the HUD's numbers look; the picks apply only while the
    // Path of Valheiman theme is active.
    // Place and Shield drive the Path of Valheiman look: where its numbers sit, and whether
    // the rune shield is the health bar tinted or a bar of its own.
    public static class HudFormats
    {
        public static ConfigEntry<VitalsFmt> Vitals;
        public static ConfigEntry<TimerFmt> Timers;
        public static ConfigEntry<BigFmt> Big;
        public static ConfigEntry<ClockFmt> Clock;
        public static ConfigEntry<DayFmt> Day;
        public static ConfigEntry<VitalsPlace> Place;
        public static ConfigEntry<ShieldLook> Shield;
        public static ConfigEntry<float> MaxBar;

        /// <summary>
        /// This is read on every call, so switching the theme changes the output at once, without
        /// rebinding anything.
        /// </summary>
        public static bool On => PovTheme.Active;

        public static void Init(ConfigFile c)
        {
            Vitals = c.Bind("HUD formats", "Vitals numbers", VitalsFmt.Current,
                "Health, stamina and eitr numbers: the value (312), value / max (312 / 400), a percent (78%) or none.");
            Timers = c.Bind("HUD formats", "Timers", TimerFmt.AsBefore,
                "Status effect and food timers: as before (status 1:58, food 2m), 1:58, 2m, 118s, or no text (only the draining ring or line).");
            Big = c.Bind("HUD formats", "Big numbers", BigFmt.Plain,
                "Large values on the HUD: 3450, 3,450 or 3.4k.");
            Clock = c.Bind("HUD formats", "Clock", ClockFmt.H24,
                "The minimap clock: 24-hour (22:48), 12-hour (10:48 PM) or hidden.");
            Day = c.Bind("HUD formats", "Day", DayFmt.Shown,
                "The day count on the minimap: shown or hidden.");
            Place = c.Bind("HUD formats", "Vitals number placement", VitalsPlace.LeftOfIcons,
                "Path of Valheiman layout: where the health, stamina and eitr numbers sit: left of the icons, inside the bar at its left end, one column after the longest bar, inside the bar centered, or above each bar.");
            Shield = c.Bind("HUD formats", "Rune shield", ShieldLook.GlassOverHealth,
                "Path of Valheiman layout: the rune shield as glass over the health bar (a shield bigger than your health reaches past it), or as its own bar above health.");
            // The default is the top of the allowed 160 to 340 range.
            MaxBar = c.Bind("HUD formats", "Longest bar", 340f,
                new ConfigDescription("Path of Valheiman layout: the longest a vitals bar may grow; past it all bars shorten together.",
                    new AcceptableValueRange<float>(160f, 340f)));
            // The section name here must match the one passed to each Bind above. Otherwise
            // changes to these picks would not raise Version.
            c.SettingChanged += (s, a) => { if (a?.ChangedSetting != null && a.ChangedSetting.Definition.Section == "HUD formats") Version++; };
        }

        /// <summary>
        /// Builds a new array on each read. Before Init its entries are null, which IsChanged
        /// treats as unchanged.
        /// </summary>
        public static ConfigEntryBase[] All => new ConfigEntryBase[] { Vitals, Timers, Big, Clock, Day, Place, Shield, MaxBar };
        public static int Version { get; private set; }

        // Whether a pick differs from its default.
        public static bool IsChanged(ConfigEntryBase e) => e != null && !Equals(e.BoxedValue, e.DefaultValue);
        public static bool AnyChanged
        {
            get
            {
                foreach (ConfigEntryBase c in All) if (IsChanged(c)) return true;
                return false;
            }
        }
        public static void ResetAll()
        {
            // Only entries that differ from their defaults are written back.
            foreach (ConfigEntryBase c in All) if (IsChanged(c)) c.BoxedValue = c.DefaultValue;
        }

        public static string Num(float v)
        {
            // Rounds up, so 311.2 shows as 312. A value is never shown lower than it is.
            int n = Mathf.CeilToInt(v);
            // With the theme off, the number is printed in the current culture. The branches below
            // always use the invariant culture.
            if (!On) return n.ToString();
            switch (Big != null ? Big.Value : BigFmt.Plain)
            {
                case BigFmt.Grouped: return n.ToString("#,0", CultureInfo.InvariantCulture);
                case BigFmt.Short:
                    // 1,234,567 gives "1.2M". From 10,000,000 upward the decimal is dropped, so
                    // 12,345,678 gives "12M".
                    if (Mathf.Abs(n) >= 1000000) return (n / 1e6f).ToString(n >= 10000000 ? "0" : "0.#", CultureInfo.InvariantCulture) + "M";
                    // 1234 gives "1.2k" and 12345 gives "12k".
                    if (Mathf.Abs(n) >= 1000) return (n / 1000f).ToString(n >= 10000 ? "0" : "0.#", CultureInfo.InvariantCulture) + "k";
                    return n.ToString(CultureInfo.InvariantCulture);
                default: return n.ToString(CultureInfo.InvariantCulture);
            }
        }

        public static string Vital(float now, float max, bool centered = false)
        {
            VitalsFmt f = Vitals != null && On ? Vitals.Value : VitalsFmt.Current;
            // A centered number with no pick of its own shows value / max. This happens even when
            // the theme is off, because f is Current then.
            if (f == VitalsFmt.Current && centered) f = VitalsFmt.CurrentOfMax;
            switch (f)
            {
                // Returns null rather than an empty string, so callers must handle null.
                case VitalsFmt.Hidden: return null;
                // now 312 of max 400 gives 0.78, which shows as "78%". The clamp caps an over-full
                // bar at 100%. A max of zero or below, or NaN, gives "0%".
                case VitalsFmt.Percent: return !(max > 0f) ? "0%" : (Mathf.RoundToInt(Mathf.Clamp01(now / max) * 100f)) + "%";
                case VitalsFmt.CurrentOfMax: return Num(now) + " / " + Num(max);
                default: return Num(now);
            }
        }

        // The timers' pick as a number, for the per-frame compares - -1 when HUD formats is off.
        public static int TimerKey => Timers == null || !On ? -1 : (int)Timers.Value;

        public static string Timer(float secs, string asBefore)
        {
            TimerFmt f = Timers != null && On ? Timers.Value : TimerFmt.AsBefore;
            // The caller passes in its own string for the game's usual look, and that string is
            // returned unchanged.
            if (f == TimerFmt.AsBefore) return asBefore;
            // Returns an empty string, not null, both for ring-only mode and for a timer that has
            // run out.
            if (f == TimerFmt.RingOnly || secs <= 0f) return "";
            // Rounding up means 0.2 seconds still shows as 1s.
            int s = Mathf.CeilToInt(secs);
            if (f == TimerFmt.Seconds) return s + "s";
            if (f == TimerFmt.Short)
            {
                // Short rounds up as well, so 3601 s shows "2h" and 61 s shows "2m".
                if (s >= 3600) return Mathf.CeilToInt(s / 3600f) + "h";
                if (s >= 60) return Mathf.CeilToInt(s / 60f) + "m";
                return s + "s";
            }
            // For example, 3725 s gives "1:02:05", 118 s gives "1:58" and 45 s gives "45".
            if (s >= 3600) return (s / 3600) + ":" + ((s % 3600) / 60).ToString("00") + ":" + (s % 60).ToString("00");
            if (s >= 60) return (s / 60) + ":" + (s % 60).ToString("00");
            return s.ToString();
        }
        public static bool RingOnly => On && Timers != null && Timers.Value == TimerFmt.RingOnly;

        // The minimap readout: day and the world clock, separately choosable.
        public static string DayAndClock(int day, int mins)
        {
            // With the theme off, the day and clock picks are ignored and a fixed 24-hour readout
            // is shown.
            if (!On) return string.Format("DAY {0}  ·  {1:00}:{2:00}", day, mins / 60, mins % 60);
            // A null entry before Init counts as shown.
            string d = Day == null || Day.Value != DayFmt.Hidden ? "DAY " + day : null;
            string c;
            switch (Clock != null ? Clock.Value : ClockFmt.H24)
            {
                case ClockFmt.H12:
                    // Only the 12-hour branch wraps hours at 24. For example, mins 1368 gives hour
                    // 22, shown as "10:48 PM", and hour 0 shows as "12:xx AM".
                    int h = (mins / 60) % 24;
                    c = (h % 12 == 0 ? 12 : h % 12) + ":" + (mins % 60).ToString("00") + (h < 12 ? " AM" : " PM");
                    break;
                case ClockFmt.Hidden: c = null; break;
                default: c = (mins / 60).ToString("00") + ":" + (mins % 60).ToString("00"); break;
            }
            // If both parts are shown they are joined: "DAY 5  ·  22:48". If one is hidden, only
            // the other is returned. If both are hidden, the result is an empty string.
            return d != null && c != null ? d + "  ·  " + c : d ?? c ?? "";
        }

        public enum VitalsFmt { Current, CurrentOfMax, Percent, Hidden }
        /// <summary>
        /// TimerKey exposes these values as ints, so their order sets the keys. The value -1 stays
        /// reserved for the theme being off.
        /// </summary>
        public enum TimerFmt { AsBefore, Clock, Short, Seconds, RingOnly }
        public enum BigFmt { Plain, Grouped, Short }
        public enum ClockFmt { H24, H12, Hidden }
        public enum DayFmt { Shown, Hidden }
        public enum VitalsPlace { LeftOfIcons, InsideLeft, AfterLongest, InsideCenter, Above }
        public enum ShieldLook { GlassOverHealth, OwnBar }
    }
}
