/*
 * Holds one shared Newtonsoft.Json configuration and helpers built on it: serialize, parse without
 * throwing on bad input, and walk a JSON tree to gather its non-empty string values, either as
 * dotted path/value pairs or as the string nodes themselves. Both walks visit object properties
 * and array items depth-first in document order.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    public static class ContentStoreJson
    {
        /// <summary>
        /// Nulls are dropped on write, output is compact, and date-like strings stay strings on
        /// read instead of becoming date values.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None,
            DateParseHandling = DateParseHandling.None,
        };

        public static string Serialize(object value)
            => value == null ? null : JsonConvert.SerializeObject(value, Settings);

        public static T Deserialize<T>(string json) where T : class
        {
            // Blank input and malformed JSON both return null, so null does not tell absent from
            // invalid.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonConvert.DeserializeObject<T>(json, Settings); }
            catch (JsonException) { return null; }
        }

        public static List<string> DeserializeStringList(string json)
            => Deserialize<List<string>>(json) ?? new List<string>();

        public static List<KeyValuePair<string, string>> FlattenStrings(object value)
        {
            var acc = new List<KeyValuePair<string, string>>();
            if (value == null) return acc;
            // A JToken passed in is walked as is; any other object is first converted with the
            // shared settings, so its null properties are skipped.
            var token = value as JToken ?? JToken.FromObject(value, JsonSerializer.Create(Settings));
            Walk(token, string.Empty, acc);
            return acc;
        }

        /// <summary>Các node chuỗi không rỗng của cây JSON.</summary>
        public static List<JValue> StringNodes(JToken token)
        {
            // The nodes themselves are returned, so a caller can change their values in place
            // within the original tree.
            var acc = new List<JValue>();
            WalkNodes(token, acc);
            return acc;
        }

        private static void WalkNodes(JToken token, List<JValue> acc)
        {
            switch (token)
            {
                case JObject obj:
                    foreach (var p in obj.Properties()) WalkNodes(p.Value, acc);
                    return;
                case JArray arr:
                    foreach (var item in arr) WalkNodes(item, acc);
                    return;
                case JValue v:
                    if (v.Type == JTokenType.String && !string.IsNullOrEmpty(v.Value<string>()))
                        acc.Add(v);
                    return;
            }
        }

        public static JToken ToToken(object value)
            => value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonSerializer.Create(Settings));

        private static void Walk(JToken token, string path, List<KeyValuePair<string, string>> acc)
        {
            switch (token)
            {
                case JObject obj:
                    foreach (var p in obj.Properties())
                        Walk(p.Value, string.IsNullOrEmpty(path) ? p.Name : path + "." + p.Name, acc);
                    return;
                case JArray arr:
                    for (int i = 0; i < arr.Count; i++)
                        Walk(arr[i], $"{path}[{i}]", acc);
                    return;
                case JValue v:
                    // Numbers, booleans and nulls are ignored; only string values are collected.
                    if (v.Type == JTokenType.String)
                    {
                        var s = v.Value<string>();
                        if (!string.IsNullOrEmpty(s)) acc.Add(new KeyValuePair<string, string>(path, s));
                    }
                    return;
            }
        }
    }
}
