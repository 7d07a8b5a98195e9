/*
 * Holds the comparison operators that a Rule picks by class name. Each checkEvent receives the
 * record value from a criteria's getEventMapData and the rule value from its getValue, and returns
 * whether the record matches. The text operators compare the ToString forms without regard to
 * case, and each negated operator returns the opposite of its positive twin. The numeric operators
 * unbox both sides as long, Before and Within compare epoch-second cutoffs, and In and NotIn
 * search a string list.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
namespace Agent.RuleValidator
{
    using FileAnalysisAgent.Log;
    public class IsEqual : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            // The comparison is on text, so a bool from IsHidden matches when both sides print as
            // True, and numbers match by their digits.
            if(eventValue.ToString().Equals(ruleValue.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isGiven = true;
            }
            return isGiven;
        }


    }

    public class NotEqual : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            if (eventValue.ToString().Equals(ruleValue.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isGiven = true;
            }

            // Computes the IsEqual result, then negates it.
            return !isGiven;
        }

    }

    public class Contains : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            // ToLower uses the current culture, unlike the ordinal comparisons in the other text
            // operators.
            if (eventValue.ToString().ToLower().Contains(ruleValue.ToString().ToLower()))
            {
                isGiven = true;
            }
            return isGiven;
        }


    }

    public class DoesNotContain : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            if (eventValue.ToString().ToLower().Contains(ruleValue.ToString().ToLower()))
            {
                isGiven = true;
            }

            return !isGiven;
        }


    }

    public class StartsWith : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            // Ordinal and case-blind, so a prefix of C:\Data matches the path c:\data\x.
            if (eventValue.ToString().StartsWith(ruleValue.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isGiven = true;
            }
            return isGiven;
        }


    }

    public class DoesNotStartWith : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            if (eventValue.ToString().StartsWith(ruleValue.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isGiven = true;
            }

            return !isGiven;
        }


    }

    public class EndsWith : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            if (eventValue.ToString().EndsWith(ruleValue.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isGiven = true;
            }
            return isGiven;
        }


    }

    public class DoesNotEndWith : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            if (eventValue.ToString().EndsWith(ruleValue.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isGiven = true;
            }

            return !isGiven;
        }


    }

    public class MatchesRegex : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            try
            {
                // The rule value is the pattern, and it may match anywhere in the text unless it
                // is anchored.
                Match ism = Regex.Match(eventValue.ToString(), ruleValue.ToString());
                if (ism.Success)
                {
                    isGiven = true;
                }
            }
            catch (Exception e)
            {
                // Any exception, such as one from an invalid pattern, is logged and counted as no
                // match.
                Logger.FileAnalysisAgent.InfoFormat("Regex invalid pattern" + e);
            }
            return isGiven;
        }


    }

    public class GreaterThan : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;


            // Both arguments must be boxed longs; unboxing any other type, even int, throws
            // InvalidCastException.
            if ((long)eventValue > (long)ruleValue)
            {
                isGiven = true;
            }

            return isGiven;
        }

    }

    public class GreaterThanOrEqualTo : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            if ((long)eventValue >= (long)ruleValue)
            {
                isGiven = true;
            }

            return isGiven;
        }
    }

    public class LesserThan : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            if ((long)eventValue < (long)ruleValue)
            {
                isGiven = true;
            }

            return isGiven;
        }

    }

    public class LesserThanOrEqualTo : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            if ((long)eventValue <= (long)ruleValue)
            {
                isGiven = true;
            }

            return isGiven;
        }

    }

    public class Before : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            long valueN;
            if (eventValue != null)
            {
                // A record time at or below the cutoff, meaning older than the window, matches.
                // With a cutoff of 1000, a time of 1000 matches and 1001 does not.
                valueN = Convert.ToInt64(eventValue);
                if (valueN <= Convert.ToInt64(ruleValue))
                {
                    isGiven = true;
                }
            }

            return isGiven;
        }
    }

    public class Within : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            long valueN;
            if (eventValue != null)
            {
                valueN = Convert.ToInt64(eventValue);
                // Only times strictly after the cutoff match. With a cutoff of 1000, 1001 matches
                // and 1000 does not, so for a non-null time Before and Within never both hold.
                if (valueN > Convert.ToInt64(ruleValue))
                {
                    isGiven = true;
                }
            }

            return isGiven;
        }

    }

    public class In : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            if (ruleValue != null && eventValue != null)
            {
                // The rule value must be a List<string>, as the list criteria produce.
                foreach (string s in (List<string>)ruleValue)
                {
                    // Quotes left by the list parsing become spaces and are then trimmed away, so
                    // the item "txt" matches the record value txt.
                    string replacedString = s.Replace('"', ' ');
                    if ((eventValue.ToString().Trim()).Equals(replacedString.ToString().Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        isGiven = true;
                        break;
                    }
                }
            }
            return isGiven;
        }

    }

    public class NotIn : operators
    {
        public Boolean checkEvent(object eventValue, object ruleValue)
        {
            Boolean isGiven = false;
            // When either side is null the loop is skipped, and the negation makes NotIn return
            // true.
            if (ruleValue != null && eventValue != null)
            {
                foreach (string s in (List<string>)ruleValue)
                {
                    string replacedString = s.Replace('"', ' ');
                    if ((eventValue.ToString().Trim()).Equals(replacedString.ToString().Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        isGiven = true;
                        break;
                    }
                }
            }

            return !isGiven;
        }

    }
}
