/*
 * Typed field reads over the dictionaries and lists that StrictJsonParser produces. Object checks
 * the value's shape and, when given a key list, demands that exact member set; the other readers
 * fetch one member by key and check its type. Every check that fails goes through Fail, which
 * always throws, so a caller never gets a default value back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Bribetro.LostArkManager.Catalog
{
    /// <summary>
    /// Typed reads of StrictJsonParser output; a missing, unknown or mistyped field is an
    /// InvalidDataException naming its path.
    /// </summary>
    internal static class JsonFields
    {
        internal static Dictionary<string, object> Object(object value, string path, string[] keys)
        {
            Dictionary<string, object> result = value as Dictionary<string, object>;
            if (result == null) Fail(path, "必须是对象");
            // A null key list skips all member checks, so any names are allowed; the fingerprint
            // map is read this way.
            if (keys == null) return result;
            foreach (string key in keys)
            {
                if (!result.ContainsKey(key)) Fail(path + "." + key, "缺少必需字段");
            }
            // Once every required key is known to be present, a count equal to keys.Length proves
            // there are no extras, so the unknown-key scan runs only when the counts differ. For
            // example, with 3 listed keys and 4 members, the fourth member is reported.
            if (result.Count != keys.Length)
            {
                foreach (string key in result.Keys)
                {
                    if (System.Array.IndexOf(keys, key) < 0) Fail(path + "." + key, "未知字段");
                }
            }
            return result;
        }

        internal static string String(Dictionary<string, object> value, string key, string path)
        {
            // The indexer assumes the key exists, as Object has guaranteed for listed keys; a JSON
            // null, a number or a nested value all give null here and are refused.
            string result = value[key] as string;
            if (result == null) Fail(path + "." + key, "必须是字符串");
            return result;
        }

        internal static bool Bool(Dictionary<string, object> value, string key, string path)
        {
            if (!(value[key] is bool)) Fail(path + "." + key, "必须是布尔值");
            return (bool)value[key];
        }

        internal static long Integer(Dictionary<string, object> value, string key, string path)
        {
            JsonNumber number = value[key] as JsonNumber;
            long result = 0;
            // IsInteger rules out tokens such as 1.0 or 1e3, and TryParse rules out values beyond
            // the long range, such as 9223372036854775808; -0 reads as 0.
            if (number == null || !number.IsInteger || !long.TryParse(number.Raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result)) Fail(path + "." + key, "必须是整数");
            return result;
        }

        internal static List<object> Array(Dictionary<string, object> value, string key, string path)
        {
            List<object> result = value[key] as List<object>;
            if (result == null) Fail(path + "." + key, "必须是数组");
            return result;
        }

        /// <summary>Reads a UTC time written as yyyy-MM-ddTHH:mm:ssZ.</summary>
        internal static DateTimeOffset UtcTime(Dictionary<string, object> value, string key, string path)
        {
            DateTimeOffset result;
            // The exact format refuses fractional seconds and any offset other than Z, such as
            // +08:00; AdjustToUniversal makes the result's offset zero.
            if (!DateTimeOffset.TryParseExact(String(value, key, path), "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result)) Fail(path + "." + key, "时间格式必须为 yyyy-MM-ddTHH:mm:ssZ");
            return result;
        }

        /// <summary>
        /// Always throws. The text after the path is a fixed localized message, and callers rely on
        /// this method never returning.
        /// </summary>
        internal static void Fail(string path, string message) { throw new InvalidDataException(path + "：" + message); }
    }
}
