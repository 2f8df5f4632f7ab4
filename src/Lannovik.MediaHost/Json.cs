/*
 * Reads typed values out of a parsed JSON object held as a string-keyed dictionary of boxed
 * values. Every typed getter goes through Get, so a null dictionary, a missing key and a key
 * holding null all look the same and give the fallback. Conversions use the invariant culture, and
 * a value that fails to convert also gives the fallback instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lannovik.MediaHost {
    internal static class Json {
        internal static object Get(Dictionary<string, object> value, string key) {
            object result;
            if (value == null || !value.TryGetValue(key, out result)) return null;
            return result;
        }

        internal static string GetString(Dictionary<string, object> value, string key) {
            return GetString(value, key, null);
        }

        internal static string GetString(Dictionary<string, object> value, string key, string fallback) {
            object item = Get(value, key);
            if (item == null) return fallback;
            return Convert.ToString(item, CultureInfo.InvariantCulture);
        }

        internal static Dictionary<string, object> GetDictionary(Dictionary<string, object> value, string key) {
            return Get(value, key) as Dictionary<string, object>;
        }

        internal static bool GetBoolean(Dictionary<string, object> value, string key, bool fallback) {
            object item = Get(value, key);
            if (item is bool) return (bool)item;
            bool parsed;
            // Values that are not bool are turned into text and parsed, so the strings "True" or
            // "false" are accepted in any letter case, while a number such as 1 fails to parse and
            // gives the fallback.
            if (item != null && bool.TryParse(Convert.ToString(item, CultureInfo.InvariantCulture), out parsed)) return parsed;
            return fallback;
        }

        internal static long GetInt64(Dictionary<string, object> value, string key, long fallback) {
            object item = Get(value, key);
            if (item == null) return fallback;
            // Convert.ToInt64 rounds fractional numbers to the nearest integer with ties to even
            // (2.5 gives 2) and accepts numeric strings such as "42". Any conversion exception is
            // caught and gives the fallback.
            try { return Convert.ToInt64(item, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        internal static int GetInt32(Dictionary<string, object> value, string key, int fallback) {
            long number = GetInt64(value, key, fallback);
            // Values outside the int range, such as 3000000000, give the fallback instead of being
            // truncated.
            if (number < int.MinValue || number > int.MaxValue) return fallback;
            return (int)number;
        }

        internal static double GetDouble(Dictionary<string, object> value, string key, double fallback) {
            object item = Get(value, key);
            if (item == null) return fallback;
            try { return Convert.ToDouble(item, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        internal static string AsInvariantString(object value) {
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
