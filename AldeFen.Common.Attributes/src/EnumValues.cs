/*
 * Maps enum values to the text of their StringValueAttribute and back. The extension method reads
 * a per-type, per-culture table that EnumCache builds once under a lock, falling back to member
 * names; TryParse scans values directly through the private helper, which falls back to an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AldeFen.Common.Attributes
{
    public static class EnumValues
    {
        public static string GetStringValue(this Enum value, string culture = null)
        {
            if (value == null) 
                return string.Empty;

            // The culture only keys separate cache entries; the text comes from the attribute
            // alone.
            if (culture == null)
                culture = CultureInfo.CurrentUICulture.Name;

            // Lookup is keyed by GetHashCode, which for an enum comes from its underlying value;
            // the cache keys by the same hash code, whatever the underlying type.
            return EnumCache.GetEnumStrings(value.GetType(), culture)[value.GetHashCode()];
        }

        /// <summary>
        /// Returns "" instead of the member name when unattributed, so an empty input to TryParse
        /// matches the first such member.
        /// </summary>
        private static string GetStringValue<T>(T value)
        {
            var attributes = (StringValueAttribute[])typeof(T).GetField(value.ToString()).GetCustomAttributes(typeof(StringValueAttribute), false);
            return attributes.Length > 0 ? attributes[0].StringValue : "";
        }

        /// <summary>
        /// Matching is case-insensitive; the first member in Enum.GetValues order wins, and refEnum
        /// stays unchanged on false. A non-enum T makes Enum.GetValues throw.
        /// </summary>
        public static bool TryParse<T>(string toParse, ref T refEnum)
        {
            foreach (T valOfEnum in Enum.GetValues(typeof(T)))
            {
                if (GetStringValue(valOfEnum).Equals(toParse, StringComparison.OrdinalIgnoreCase))
                {
                    refEnum = valOfEnum;
                    return true;
                }
            }

            return false;
        }

        internal static class EnumCache
        {
            private static readonly Dictionary<string, Dictionary<int, string>> _cache = new Dictionary<string, Dictionary<int, string>>();
            private static readonly object _cacheLock = new object();

            internal static Dictionary<int, string> GetEnumStrings(Type type, string culture = "en-US")
            {
                var key = type + "-" + culture;
                // Dictionary is not safe for concurrent writes, so the check and the build share
                // one lock; the returned table is shared by all callers.
                lock (_cacheLock)
                {
                    if (_cache.ContainsKey(key))
                        return _cache[key];

                    var strings = new Dictionary<int, string>();
                    // Names that share a value share one entry.
                    foreach (var item in Enum.GetValues(type))
                        strings[item.GetHashCode()] = GetAttributeStringValue(type, item);

                    _cache.Add(key, strings);
                    return strings;
                }
            }

            internal static string GetAttributeStringValue(Type type, object value)
            {
                var attributes = (StringValueAttribute[])type.GetField(value.ToString()).GetCustomAttributes(typeof(StringValueAttribute), false);
                if (attributes.Length > 0 && attributes[0] != null && attributes[0].StringValue != null)
                    return attributes[0].StringValue;

                // Member name when there is no attribute or its StringValue is null.
                return value.ToString();
            }
        }
    }
}
