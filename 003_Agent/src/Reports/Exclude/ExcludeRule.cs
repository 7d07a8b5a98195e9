/*
 * Builds exclusion rules from configuration and applies them to process-monitor events through
 * reflection. A rule names an Event method, and the result of that method is compared against a
 * configured value. The comparison uses the Operators method whose name matches the rule's
 * Operations value. isValidEvent returns false when the comparison matches, meaning the event is
 * excluded. It returns true otherwise, including when reflection or the operator throws. Every
 * operator except MatchesRegex compares the ToString forms of its arguments without regard to
 * case; MatchesRegex uses the pattern as given.
 */
using Agent.Log;
using Constants;
using System;
using System.Collections;
using Utility;

namespace Agent.Reports.Exclude
{
    public class ExcludeRule
    {
        private string ruleType;
        private Operations operation;
        private object value;

        /// <summary>
        /// Reads the RULE, CONDITION and VALUE keys and ignores any other key. A missing key leaves
        /// its field at the default: null for ruleType and value, and the zero member for
        /// operation. CONDITION must hold a boxed long, because the cast to long comes before the
        /// enum conversion.
        /// </summary>
        public ExcludeRule(Hashtable rule)
        {
            foreach (DictionaryEntry dict in rule)
            {
                if ((string)dict.Key == "RULE")
                {
                    ruleType = (string)dict.Value;
                }
                else if ((string)dict.Key == "CONDITION")
                {
                    // For example, a CONDITION of 2 becomes the Operations member with value 2,
                    // and that member's name later selects the operator method.
                    operation = (Operations)Enum.ToObject(typeof(Operations), (long)dict.Value);
                }
                else if ((string)dict.Key == "VALUE")
                {
                    value = dict.Value;
                }
            }
            Logger.ReportConfig.InfoFormat("Added Exclude Rule: RuleType:{0}, Operation:{1}, value:{2}", ruleType, operation.ToString(), value);
        }

        public Boolean isValidEvent(Utility.ProcessMonitor.Event evt)
        {
            Boolean isMatched = false;
            try
            {
                // ruleType must name a public parameterless Event method. That method is called on
                // evt, and its result becomes the left operand.
                object srcVal = Type.GetType("Utility.ProcessMonitor.Event, Utility").GetMethod(ruleType).Invoke(evt, null);
                // The Operations name must equal a method name in Operators, such as IsEqual. That
                // static method is invoked with the event's value and the configured value.
                isMatched = (Boolean)Type.GetType("Agent.Reports.Exclude.Operators").GetMethod(operation.ToString()).Invoke(null, new object[] { srcVal, value });
            }
            catch (Exception e)
            {
                Logger.Event.InfoFormat("Exception in exclude rule matching. {0}", e.ToString());
            }
            // The result is inverted because a match excludes the event. If anything above threw,
            // isMatched stays false and the event is kept.
            return !isMatched;
        }
    }

    /// <summary>
    /// Each negative operator returns the inverse of its positive twin. For example,
    /// DoesNotContain("abc", "B") is false because Contains("abc", "B") is true.
    /// </summary>
    public static class Operators
    {
        public static Boolean Contains(Object firstParam, Object secondParam)
        {
            Boolean isMatched = false;
            if (firstParam.ToString().ToLower().Contains(secondParam.ToString().ToLower()))
            {
                isMatched = true;
            }
            return isMatched;
        }

        public static Boolean DoesNotContain(Object firstParam, Object secondParam)
        {
            Boolean isMatched = false;
            if (firstParam.ToString().ToLower().Contains(secondParam.ToString().ToLower()))
            {
                isMatched = true;
            }
            return !isMatched;
        }

        public static Boolean StartsWith(Object firstParam, Object secondParam)
        {
            Boolean isMatched = false;
            if (firstParam.ToString().StartsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isMatched = true;
            }
            return isMatched;
        }

        public static Boolean DoesNotStartWith(Object firstParam, Object secondParam)
        {
            Boolean isMatched = false;
            if (firstParam.ToString().StartsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isMatched = true;
            }
            return !isMatched;
        }

        public static Boolean EndsWith(Object firstParam, Object secondParam)
        {
            Boolean isMatched = false;
            if (firstParam.ToString().EndsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isMatched = true;
            }
            return isMatched;
        }

        public static Boolean DoesNotEndWith(Object firstParam, Object secondParam)
        {
            Boolean isMatched = false;
            if (firstParam.ToString().EndsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isMatched = true;
            }
            return !isMatched;
        }

        public static Boolean IsEqual(Object firstParam, Object secondParam)
        {
            Boolean isMatched = false;
            if (firstParam.ToString().Equals(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isMatched = true;
            }
            return isMatched;
        }

        public static Boolean NotEqual(Object firstParam, Object secondParam)
        {
            Boolean isMatched = false;
            if (firstParam.ToString().Equals(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isMatched = true;
            }
            return !isMatched;
        }

        public static Boolean MatchesRegex(Object firstParam, Object secondParam)
        {
            Boolean isMatched = false;
            try
            {
                // Regex.Match finds the pattern anywhere in the text, so "ab" matches "cab". An
                // invalid pattern is logged and counts as no match.
                if (System.Text.RegularExpressions.Regex.Match(firstParam.ToString(), secondParam.ToString()).Success)
                {
                    isMatched = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Event.InfoFormat("Regex invalid pattern: exception {0}", ex);
            }
            return isMatched;
        }
    }


}
