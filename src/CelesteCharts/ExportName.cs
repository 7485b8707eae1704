/*
 * Builds a file name from a chart title and a time: characters a file name may not hold become
 * '-', the stem is trimmed and capped at 80 characters, and a sortable timestamp and extension are
 * added. Two renders in the same second get the same name.
 */
using System;
using System.Globalization;
using System.Text;

namespace Celeste.Mod.CelesteCharts
{
    internal static class ExportName
    {
        // characters filenames may not contain
        private static readonly char[] Invalid = { '<', '>', ':', '"', '/', '\\', '|', '?', '*', '\0' };

        /// <summary>
        /// A filename for one render: the chart's own title and the moment it
        /// was made, so that exporting again sets a new picture beside the old
        /// one rather than overwriting it.
        /// </summary>
        public static string For(string title, DateTime time, string extension = ".png")
        {
            StringBuilder name = new StringBuilder();
            foreach (char c in title)
            {
                name.Append(Array.IndexOf(Invalid, c) >= 0 || char.IsControl(c) ? '-' : c);
            }

            // For example, "a?b" becomes "a-b", while ".." trims to nothing and falls back to
            // "chart".
            string stem = name.ToString().Trim().Trim('.');
            if (stem.Length > 80)
            {
                stem = stem.Substring(0, 80).TrimEnd();
            }

            if (stem.Length == 0)
            {
                stem = "chart";
            }

            // ':' is not a filename character, and the files sort
            // chronologically as they are written
            return stem + " " + time.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + extension;
        }
    }
}
