/*
 * Reads typed values from the dictionaries that a JSON parse produces. Each reader looks the key
 * up with TryGetValue and converts with the invariant culture, so the results do not depend on the
 * machine's culture. GetField and GetFields both build their point lists through ToPoints.
 * GetUTCDateTime reads the text through GetString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace EVNORO.Utility.Helper
{
    /// <summary>
    /// Typed reads from a parsed JSON dictionary. A missing or unreadable value gives -1, false,
    /// null, an empty list or DateTime.MinValue.
    /// </summary>
    public static class Utility
    {
        public static int GetInteger(string key, Dictionary<string, object> dict)
        {
            object value;
            // A stored -1 cannot be told apart from a missing value. A number such as 3.7 rounds
            // to 4, while the string "12.5" makes Convert throw a FormatException and gives -1.
            if (!dict.TryGetValue(key, out value) || value == null) return -1;
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch (Exception) { return -1; }
        }

        public static bool GetBool(string key, Dictionary<string, object> dict)
        {
            object value;
            // Only a real boolean true counts; the string "true" or the number 1 gives false.
            return dict.TryGetValue(key, out value) && value is bool && (bool)value;
        }

        public static string GetString(string key, Dictionary<string, object> dict)
        {
            object value;
            if (!dict.TryGetValue(key, out value) || value == null) return null;
            // Numbers are formatted invariantly, so 1.5 gives "1.5" whatever the culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A nested JSON object, or null.
        /// </summary>
        public static Dictionary<string, object> GetDictionary(string key, Dictionary<string, object> dict)
        {
            object value;
            // A value that is present but not an object gives null, just as a missing key does.
            return dict.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        /// <summary>
        /// One outline: a list of {"X": x, "Y": y} points.
        /// </summary>
        public static List<Point> GetField(string key, Dictionary<string, object> dict)
        {
            object value;
            // A missing key leaves value null, and that gives an empty list.
            dict.TryGetValue(key, out value);
            return ToPoints(value as IList);
        }

        /// <summary>
        /// Several outlines: a list of point lists.
        /// </summary>
        public static List<List<Point>> GetFields(string key, Dictionary<string, object> dict)
        {
            var fields = new List<List<Point>>();
            object value;
            if (dict.TryGetValue(key, out value) && value is IList)
            {
                foreach (var field in (IList)value)
                {
                    // Entries that are not lists are skipped, and an outline with no readable
                    // points is still added as an empty list.
                    if (field is IList) fields.Add(ToPoints((IList)field));
                }
            }
            return fields;
        }

        public static DateTime GetUTCDateTime(string key, Dictionary<string, object> dict)
        {
            DateTime time;
            string text = GetString(key, dict);
            // AssumeUniversal reads text without a zone as UTC, and AdjustToUniversal converts
            // text with an offset to UTC. Missing or unparseable text gives DateTime.MinValue.
            if (text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
            {
                return time;
            }
            return DateTime.MinValue;
        }

        private static List<Point> ToPoints(IList list)
        {
            var points = new List<Point>();
            if (list == null) return points;
            foreach (var item in list)
            {
                // Entries that are not dictionaries are skipped, but a point dictionary without X
                // or Y makes the indexer throw.
                var point = item as Dictionary<string, object>;
                if (point != null)
                {
                    points.Add(new Point(Convert.ToDouble(point["X"], CultureInfo.InvariantCulture),
                        Convert.ToDouble(point["Y"], CultureInfo.InvariantCulture)));
                }
            }
            return points;
        }
    }
}
