using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Agent.Log;
using Constants;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.ProcessMonitor;

namespace Agent.RuleValidator
{
    /// <summary>
    /// One profile rule, {"rule":{"RULE_VARIABLE_NAME"},"condition":{"OBJECT_ID"},"value"}: the
    /// event value named by RULE_VARIABLE_NAME (an Event method, else an event-map key) is compared
    /// with the value by the Operations member OBJECT_ID names. A list value holds any of its items.
    /// </summary>
    public class Rule
    {
        public string ruleType;
        private readonly Operations condition;
        private readonly object value;

        public Rule(string ruleAsString)
        {
            Hashtable ruleData = JsonAPI.JsonToHashtable(ruleAsString);
            ruleType = (string)JsonAPI.JsonToHashtable(ruleData["rule"].ToString())["RULE_VARIABLE_NAME"];
            condition = (Operations)int.Parse(JsonAPI.JsonToHashtable(ruleData["condition"].ToString())["OBJECT_ID"].ToString());
            JArray list = ruleData["value"] as JArray;
            value = list != null ? (object)list.ToObject<List<string>>() : ruleData["value"];
            Logger.ReportConfig.InfoFormat("@@ ADDED PROFILE RULE: RuleType:{0}, Operation:{1}, value:{2}", ruleType, condition, value);
        }

        public bool validateEvent(Event evt)
        {
            if (value == null)
            {
                return false;
            }
            MethodInfo method = typeof(Event).GetMethod(ruleType, Type.EmptyTypes);
            object eventValue = method != null ? method.Invoke(evt, null) : evt.eventMap[ruleType];
            if (eventValue == null)
            {
                return false;
            }
            List<string> values = value as List<string>;
            if (values == null)
            {
                return Compare(eventValue, value);
            }
            bool any = values.Exists(v => Compare(eventValue, v));
            bool negative = condition == Operations.NotEqual || condition == Operations.NotIn || condition == Operations.DoesNotContain || condition == Operations.DoesNotStartWith || condition == Operations.DoesNotEndWith;
            return negative ? values.TrueForAll(v => Compare(eventValue, v)) : any;
        }

        private bool Compare(object eventValue, object ruleValue)
        {
            string text = eventValue.ToString();
            string expected = ruleValue.ToString();
            switch (condition)
            {
                case Operations.IsEqual:
                case Operations.In:
                    return text.Equals(expected, StringComparison.OrdinalIgnoreCase);
                case Operations.NotEqual:
                case Operations.NotIn:
                    return !text.Equals(expected, StringComparison.OrdinalIgnoreCase);
                case Operations.Contains:
                    return text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case Operations.DoesNotContain:
                    return text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0;
                case Operations.StartsWith:
                    return text.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case Operations.DoesNotStartWith:
                    return !text.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case Operations.EndsWith:
                    return text.EndsWith(expected, StringComparison.OrdinalIgnoreCase);
                case Operations.DoesNotEndWith:
                    return !text.EndsWith(expected, StringComparison.OrdinalIgnoreCase);
                case Operations.MatchesRegex:
                    return System.Text.RegularExpressions.Regex.IsMatch(text, expected, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                case Operations.GreaterThan:
                    return ToNumber(text) > ToNumber(expected);
                case Operations.GreaterThanOrEqualTo:
                    return ToNumber(text) >= ToNumber(expected);
                case Operations.LesserThan:
                    return ToNumber(text) < ToNumber(expected);
                case Operations.LesserThanOrEqualTo:
                    return ToNumber(text) <= ToNumber(expected);
                default:
                    return false;
            }
        }

        private static double ToNumber(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        public object getValue()
        {
            return value;
        }

        public string getCondition()
        {
            return condition.ToString();
        }
    }
}
