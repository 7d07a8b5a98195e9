/*
 * Matches when the rule value, used as a case-sensitive regular expression, finds a match anywhere
 * in the event text, not only across the whole text.
 */
using System;
using System.Text.RegularExpressions;
using BravaTix.Log;
// RegularExpression filter rule

namespace BravaTix.EventValidation
{
    public class MatchesRegex : operators
    {

        public bool checkEvent(Object eventValue, Object ruleValue)
        {
            Boolean isAction = false;

            try
            {
                if (Regex.Match(eventValue.ToString(), ruleValue.ToString()).Success)
                {
                    isAction = true;
                }
            }

            catch (Exception ex)
            {
                // An invalid pattern or a null input is logged, and the event counts as not
                // matching.
                Logger.Endpoint.InfoFormat("Regex invalid pattern {0}", ex);
            }

            return isAction;
        }

    }
}
