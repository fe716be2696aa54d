using System;
using System.Globalization;

namespace ThreadWeaver.Core
{
    /// <summary>Dates are stored in this format — sortable and lexically comparable as text.</summary>
    public static class Dates
    {
        /// <summary>
        /// Seconds precision and no time zone: values differing only in milliseconds or zone format
        /// the same.
        /// </summary>
        public static string Format(DateTime d) { return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Never throws: null, empty or any other layout comes back as DateTime.MinValue, which
        /// sorts first.
        /// </summary>
        public static DateTime Parse(string s)
        {
            DateTime d;
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }
    }
}
