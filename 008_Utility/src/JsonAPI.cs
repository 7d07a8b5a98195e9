using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// JSON conversions over Newtonsoft: numbers come back as long, booleans as bool, nested
    /// objects and arrays stay JObject and JArray, and dates stay strings.
    /// </summary>
    public static class JsonAPI
    {
        private static JToken Parse(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                return JToken.ReadFrom(reader);
            }
        }

        private static object ToValue(JToken token)
        {
            JValue value = token as JValue;
            return value != null ? value.Value : token;
        }

        private static Hashtable ToHashtable(JObject obj)
        {
            Hashtable table = new Hashtable();
            foreach (JProperty property in obj.Properties())
            {
                table[property.Name] = ToValue(property.Value);
            }
            return table;
        }

        public static Hashtable JsonToHashtable(string json)
        {
            return ToHashtable((JObject)Parse(json));
        }

        /// <summary>
        /// An event that fired a threshold holds itself among its SuspiciousEvents; that loop is
        /// left out rather than thrown on.
        /// </summary>
        public static string HashtableToJsonString(Hashtable table)
        {
            return JsonConvert.SerializeObject(table, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }

        public static JObject HashtableToJson(Hashtable table)
        {
            return JObject.FromObject(table);
        }

        public static List<Hashtable> JsonArrayToHashtableList(string json)
        {
            List<Hashtable> list = new List<Hashtable>();
            foreach (JToken item in (JArray)Parse(json))
            {
                list.Add(ToHashtable((JObject)item));
            }
            return list;
        }

        public static List<object> JsonArrayToObjectList(string json)
        {
            List<object> list = new List<object>();
            foreach (JToken item in (JArray)Parse(json))
            {
                list.Add(ToValue(item));
            }
            return list;
        }

        public static List<string> JsonArrayToStringList(string json)
        {
            List<string> list = new List<string>();
            foreach (JToken item in (JArray)Parse(json))
            {
                list.Add(item.Type == JTokenType.String ? (string)item : item.ToString());
            }
            return list;
        }

        public static Queue<string> JsonArrayToStringQueue(string json)
        {
            return new Queue<string>(JsonArrayToStringList(json));
        }

        public static ArrayList JsonToArrayList(string json)
        {
            return new ArrayList(JsonArrayToObjectList(json));
        }

        public static object JsonToObject(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type);
        }

        public static JArray ListToJsonArray(IList list)
        {
            return JArray.FromObject(list);
        }

        public static Hashtable ObjectToHashtable(object obj)
        {
            return JsonToHashtable(JsonConvert.SerializeObject(obj));
        }

        public static string ObjectToJsonString(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
