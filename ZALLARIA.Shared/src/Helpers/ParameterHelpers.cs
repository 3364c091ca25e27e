/*
 * Extension methods read typed values from a string-keyed parameter dictionary, such as a
 * request's deserialized parameters. Each getter returns its default, or an empty list, when the
 * dictionary is null or lacks the key. Otherwise it first tries a direct type match, then falls
 * back to parsing the value's string form. List getters expand only a JArray into items, and
 * GetStringList also wraps a single non-null value into a one-item list.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZALLARIA.Shared.Helpers
{
    public static class ParameterHelpers
    {
        public static string GetString(this Dictionary<string, object> p, string key, string defaultValue = null)
        {
            if (p == null || !p.ContainsKey(key)) return defaultValue;
            // A key that is present but holds null yields null, not defaultValue.
            return p[key]?.ToString();
        }

        public static bool GetBool(this Dictionary<string, object> p, string key, bool defaultValue = false)
        {
            if (p == null || !p.ContainsKey(key)) return defaultValue;
            if (p[key] is bool b) return b;
            // bool.TryParse ignores case, so "False" parses, while "1" or "yes" fall back to
            // defaultValue.
            return bool.TryParse(p[key]?.ToString(), out var parsed) ? parsed : defaultValue;
        }

        public static int GetInt(this Dictionary<string, object> p, string key, int defaultValue = 0)
        {
            if (p == null || !p.ContainsKey(key)) return defaultValue;
            // Json.NET hands integer tokens over as long, so this case comes first; outside an
            // overflow-checked context, values beyond the int range wrap.
            if (p[key] is long l) return (int)l;
            if (p[key] is int i) return i;
            return int.TryParse(p[key]?.ToString(), out var parsed) ? parsed : defaultValue;
        }

        public static double GetDouble(this Dictionary<string, object> p, string key, double defaultValue = 0.0)
        {
            if (p == null || !p.ContainsKey(key)) return defaultValue;
            if (p[key] is double d) return d;
            return double.TryParse(p[key]?.ToString(), out var parsed) ? parsed : defaultValue;
        }

        public static List<string> GetStringList(this Dictionary<string, object> p, string key)
        {
            var list = new List<string>();
            if (p == null || !p.ContainsKey(key)) return list;
            
            if (p[key] is JArray arr)
            {
                foreach (var item in arr)
                {
                    list.Add(item?.ToString());
                }
            }
            else if (p[key] != null)
            {
                list.Add(p[key].ToString());
            }

            return list;
        }

        public static List<Dictionary<string, object>> GetFilters(this Dictionary<string, object> p, string key = "filters")
        {
            var list = new List<Dictionary<string, object>>();
            if (p == null || !p.ContainsKey(key)) return list;

            // Any other value, including a single JSON object or a plain string, leaves the list
            // empty.
            if (p[key] is JArray arr)
            {
                foreach (var item in arr)
                {
                    list.Add(item.ToObject<Dictionary<string, object>>());
                }
            }
            return list;
        }

        public static List<ParameterUpdate> GetUpdates(this Dictionary<string, object> p, string key = "updates")
        {
            var list = new List<ParameterUpdate>();
            if (p == null || !p.ContainsKey(key)) return list;

            if (p[key] is JArray arr)
            {
                foreach (var item in arr)
                {
                    list.Add(item.ToObject<ParameterUpdate>());
                }
            }
            return list;
        }
    }
}
