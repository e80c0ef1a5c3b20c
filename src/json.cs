/*
 * Wraps JavaScriptSerializer to parse and write JSON and to read typed values out of the parsed
 * dictionaries without throwing. Parse returns an empty dictionary for empty text, invalid JSON or
 * a non-object top level. Str, Bool, Obj and List return "", false, null or an empty list when a
 * key is missing or has the wrong type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace SolteVan
{
    /// <summary>JSON lesen/schreiben ueber System.Web.Script.Serialization (Teil von .NET Framework).</summary>
    internal static class Json
    {
        private static JavaScriptSerializer Ser()
        {
            // A fresh serializer per call; the 4 Mi-character limit applies to reading and
            // writing, and larger input throws, which Parse and ParseAny turn into their fallback
            // values while Write passes it on.
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        }

        /// <summary>Text (meist ein JSON-Objekt) in Dictionary parsen.</summary>
        public static Dictionary<string, object> Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return new Dictionary<string, object>();
            try
            {
                // A top-level array deserializes to object[], not a dictionary, so the cast yields
                // null and an empty dictionary is returned.
                var d = Ser().DeserializeObject(text) as Dictionary<string, object>;
                return d ?? new Dictionary<string, object>();
            }
            catch (Exception) { return new Dictionary<string, object>(); }
        }

        /// <summary>Jeden gültigen JSON-Wert parsen (z. B. ein Array).</summary>
        public static object ParseAny(string text)
        {
            // Any failure yields null; arrays come back as object[], objects as dictionaries.
            try { return Ser().DeserializeObject(text); }
            catch (Exception) { return null; }
        }

        public static string Write(object o)
        {
            return Ser().Serialize(o);
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object o;
            if (d == null || !d.TryGetValue(key, out o) || o == null) return "";
            // Non-string values are converted with invariant culture, e.g. 1.5 gives "1.5" and
            // true gives "True".
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        public static bool Bool(Dictionary<string, object> d, string key)
        {
            object o;
            // Only a real JSON true counts; the string "true" or the number 1 give false.
            return d != null && d.TryGetValue(key, out o) && o is bool && (bool)o;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object o;
            if (d != null && d.TryGetValue(key, out o)) return o as Dictionary<string, object>;
            return null;
        }

        /// <summary>Aufzählbaren Wert (kein String) in eine Liste umwandeln, sonst leere Liste.</summary>
        public static List<object> List(object o)
        {
            var r = new List<object>();
            var seq = o as System.Collections.IEnumerable;
            // Strings are excluded because they would otherwise enumerate as single characters.
            if (seq == null || o is string) return r;
            foreach (object item in seq) r.Add(item);
            return r;
        }

        public static List<object> List(Dictionary<string, object> d, string key)
        {
            object o;
            if (d != null && d.TryGetValue(key, out o)) return List(o);
            return new List<object>();
        }

        /// <summary>Dictionary aus abwechselnden Schlüssel/Wert-Angaben bauen.</summary>
        public static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // A trailing key without a value is ignored, repeated keys keep the last value, and a
            // non-string key throws InvalidCastException.
            for (int i = 0; i + 1 < kv.Length; i += 2)
                d[(string)kv[i]] = kv[i + 1];
            return d;
        }
    }
}
