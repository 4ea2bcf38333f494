// Stand-in for BepInEx: KeyboardShortcut (read from UnityEngine.Input) and the config value text converter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        readonly KeyCode[] modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Where the main key is None this stub drops any modifiers, while BepInEx throws
            // ArgumentException. It also keeps the modifiers in the order given, while BepInEx
            // sorts them, so Equals here depends on that order.
            this.modifiers = mainKey == KeyCode.None ? new KeyCode[0] : (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }
        bool ModifiersHeld() => Modifiers.All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        /// <summary>
        /// Modifiers are written first and the main key last, while BepInEx writes the main key
        /// first. So a BepInEx line such as "F8 + LeftControl" reads back here with LeftControl as
        /// the main key and F8 as its modifier.
        /// </summary>
        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Append(MainKey).Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                // Key names match in any letter case here, while BepInEx's Deserialize parses them
                // case-sensitively.
                var keys = str.Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
            }
            catch (Exception e)
            {
                Logging.Logger.CreateLogSource("Config").LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey).Select(k => k.ToString()));
        public bool Equals(KeyboardShortcut o) => MainKey == o.MainKey && Modifiers.SequenceEqual(o.Modifiers);
        public override bool Equals(object o) => o is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }

    public static class TomlTypeConverter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Type[] Plain = { typeof(bool), typeof(string), typeof(int), typeof(long), typeof(short), typeof(byte), typeof(uint), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
            typeof(Color), typeof(Vector2), typeof(Vector3), typeof(KeyboardShortcut) };
        public static bool CanConvert(Type t) => t.IsEnum || Plain.Contains(t);

        public static string ConvertToString(object value, Type t)
        {
            if (t == typeof(string)) return Escape((string)value ?? "");
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            if (t == typeof(float)) return ((float)value).ToString("R", Inv);
            if (t == typeof(double)) return ((double)value).ToString("R", Inv);
            if (t == typeof(Color)) { var c = (Color)value; return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a); }
            if (t == typeof(Vector2)) { var v = (Vector2)value; return $"{{\"x\":{F(v.x)}, \"y\":{F(v.y)}}}"; }
            if (t == typeof(Vector3)) { var v = (Vector3)value; return $"{{\"x\":{F(v.x)}, \"y\":{F(v.y)}, \"z\":{F(v.z)}}}"; }
            if (t == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (value is IFormattable f) return f.ToString(null, Inv);
            throw new InvalidOperationException("Cannot convert from type " + t);
        }

        public static object ConvertToValue(string text, Type t)
        {
            text = text ?? "";
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text.Trim());
            if (t.IsEnum) return Enum.Parse(t, text.Trim(), true);
            if (t == typeof(Color))
            {
                var h = text.Trim().TrimStart('#');
                if (h.Length != 6 && h.Length != 8) throw new FormatException("Not a colour: " + text);
                float B(int i) => int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f;
                return new Color(B(0), B(2), B(4), h.Length == 8 ? B(6) : 1f);
            }
            if (t == typeof(Vector2)) { var n = Numbers(text, 2); return new Vector2(n[0], n[1]); }
            if (t == typeof(Vector3)) { var n = Numbers(text, 3); return new Vector3(n[0], n[1], n[2]); }
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (CanConvert(t)) return Convert.ChangeType(text.Trim(), t, Inv);
            throw new InvalidOperationException("Cannot convert to type " + t);
        }

        static string F(float v) => v.ToString("R", Inv);
        static string Hex(float v) => ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("X2");
        static float[] Numbers(string text, int n)
        {
            var parts = text.Split(new[] { '{', '}', ',', ' ', '"', 'x', 'y', 'z', ':', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != n) throw new FormatException("Expected " + n + " numbers: " + text);
            return parts.Select(p => float.Parse(p, Inv)).ToArray();
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}
