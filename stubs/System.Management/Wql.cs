// Stand-in for WMI (System.Management): the WQL the suite sends, over the JSON instances and
// events of the data folder.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// SELECT props FROM Class [WITHIN n] [WHERE cond [AND|OR cond ...]] where cond is
    /// prop = value, prop &lt;&gt; value, prop LIKE 'pattern' or prop ISA 'Class'. Strings compare
    /// without case, as in WMI.
    /// </summary>
    internal class Wql
    {
        private static readonly Regex QueryPattern = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(\s+WITHIN\s+[\d.]+)?(\s+WHERE\s+(?<where>.+?))?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ConditionPattern = new Regex(@"^\s*(?<prop>[\w.]+)\s*(?<op>=|<>|!=|\bLIKE\b|\bISA\b)\s*(?<val>'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|\S+)\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex OrPattern = new Regex(@"\s+OR\s+(?=(?:[^']*'[^']*')*[^']*$)", RegexOptions.IgnoreCase);
        private static readonly Regex AndPattern = new Regex(@"\s+AND\s+(?=(?:[^']*'[^']*')*[^']*$)", RegexOptions.IgnoreCase);

        public string ClassName;
        private List<string> properties;
        private string where;

        /// <summary>
        /// The folder of instance and event files: SECURITY_WMI_PATH, else install/wmi.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SECURITY_WMI_PATH");
                return string.IsNullOrEmpty(folder) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "wmi") : folder;
            }
        }

        public static Wql Parse(string query)
        {
            Match match = QueryPattern.Match(query ?? "");
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            Wql wql = new Wql { ClassName = match.Groups["cls"].Value, where = match.Groups["where"].Success ? match.Groups["where"].Value : null };
            string props = match.Groups["props"].Value.Trim();
            if (props != "*")
            {
                wql.properties = new List<string>();
                foreach (string prop in props.Split(','))
                {
                    wql.properties.Add(prop.Trim());
                }
            }
            return wql;
        }

        public JObject Select(JObject instance)
        {
            if (properties == null)
            {
                return instance;
            }
            JObject selected = new JObject();
            foreach (string name in properties)
            {
                JProperty property = Find(instance, name);
                if (property != null)
                {
                    selected[property.Name] = property.Value;
                }
            }
            return selected;
        }

        public bool Matches(JObject instance)
        {
            if (where == null)
            {
                return true;
            }
            foreach (string any in OrPattern.Split(where))
            {
                bool all = true;
                foreach (string condition in AndPattern.Split(any))
                {
                    all = all && Holds(instance, condition);
                }
                if (all)
                {
                    return true;
                }
            }
            return false;
        }

        private static JProperty Find(JObject instance, string name)
        {
            foreach (JProperty property in instance.Properties())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return property;
                }
            }
            return null;
        }

        private static bool Holds(JObject instance, string condition)
        {
            Match match = ConditionPattern.Match(condition);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            JToken value = instance;
            foreach (string part in match.Groups["prop"].Value.Split('.'))
            {
                JProperty property = value is JObject ? Find((JObject)value, part) : null;
                if (property == null)
                {
                    return false;
                }
                value = property.Value;
            }
            string expected = match.Groups["val"].Value;
            if (expected.Length >= 2 && (expected[0] == '\'' || expected[0] == '"'))
            {
                expected = Regex.Replace(expected.Substring(1, expected.Length - 2), @"\\(.)", "$1");
            }
            string op = match.Groups["op"].Value.ToUpperInvariant();
            if (op == "ISA")
            {
                JProperty cls = value is JObject ? Find((JObject)value, "__CLASS") : null;
                return cls != null && string.Equals((string)cls.Value, expected, StringComparison.OrdinalIgnoreCase);
            }
            string actual = value.Type == JTokenType.Null ? null : (value is JValue ? Convert.ToString(((JValue)value).Value, Globalization.CultureInfo.InvariantCulture) : value.ToString());
            if (op == "LIKE")
            {
                string pattern = "^" + Regex.Escape(expected).Replace("%", ".*").Replace("_", ".") + "$";
                return actual != null && Regex.IsMatch(actual, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            bool equal = string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
            return op == "=" ? equal : !equal;
        }
    }
}
