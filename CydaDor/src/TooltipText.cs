using System;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CydaDor
{
    /// Item-info text to tooltip shape: "Label: value" becomes the label dimmed at the
    /// left with its value at a shared column; prose and bullets pass through untouched.
    /// Lines already laid out with <pos> or <align> are left as they are.
    public static class TooltipText
    {
        /// <summary>
        /// Limits count visible characters after tags are stripped; longer pairs stay as prose.
        /// </summary>
        const int MaxLabel = 22, MaxValue = 14;
        /// <summary>
        /// Reused across calls to save allocations and cleared at the start of each.
        /// </summary>
        static readonly StringBuilder sb = new StringBuilder();

        static int Bare(string s) => Regex.Replace(s, "<[^>]+>", "").Trim().Length;

        public static string Table(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var muted = "#" + ColorUtility.ToHtmlStringRGBA(UiStyle.Muted);
            sb.Clear();
            foreach (var line in s.Split('\n'))
            {
                int cut = line.IndexOf(": ", StringComparison.Ordinal);
                // cut > 0 needs a non-empty label, and cut < 40 bounds the raw label, tags
                // included. "Weight: 1.0" becomes a dimmed "Weight" with "1.0" at the 62% column.
                if (cut > 0 && cut < 40
                    && line.IndexOf("<pos", StringComparison.Ordinal) < 0               // already a table row
                    && line.IndexOf("<align", StringComparison.Ordinal) < 0              // aligned rows
                    && Bare(line.Substring(0, cut)) <= MaxLabel && Bare(line.Substring(cut + 2)) <= MaxValue)   // prose/bullets
                    sb.Append("<color=").Append(muted).Append('>').Append(line, 0, cut)
                      .Append("</color><pos=62%>").Append(line, cut + 2, line.Length - cut - 2);
                else
                    sb.Append(line);
                sb.Append('\n');
            }
            // Drops the final newline, so the output keeps the input's line count.
            if (sb.Length > 0) sb.Length--;
            // Built-in tooltips hardcode orange and yellow; both read as gold here.
            return sb.ToString().Replace("<color=orange>", "<color=#e9c27a>").Replace("<color=yellow>", "<color=#e9c27a>");
        }
    }
}
