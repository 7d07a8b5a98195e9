/*
 * String tests that compare a first argument with a second, each turning both arguments into
 * strings with ToString, so a null argument throws instead of giving false. Each negative form
 * returns the exact inverse of its positive form. All tests except the regex one ignore case.
 */
using System;
using System.Text.RegularExpressions;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Log;

namespace FileAnalysisAgent.DataCollectors.Criteria
{
    public static class Operators
    {
        /// <summary>
        /// Lowercases both strings with the current culture instead of comparing ordinally, so
        /// Contains("Report.DOCX", "docx") is true; an empty second argument always matches.
        /// </summary>
        public static bool Contains(object firstParam, object secondParam)

        {
            var result = false;
            if (firstParam.ToString().ToLower().Contains(secondParam.ToString().ToLower()))
            {
                result = true;
            }
            return result;
        }

        public static bool DoesNotContain(object firstParam, object secondParam)
        {
            var result = false;
            if (firstParam.ToString().ToLower().Contains(secondParam.ToString().ToLower()))
            {
                result = true;
            }
            return !result;
        }

        /// <summary>
        /// Prefix test that ignores case ordinally, so StartsWith("Archive2020", "arch") is true.
        /// </summary>
        public static bool StartsWith(object firstParam, object secondParam)
        {
            var result = false;
            if (firstParam.ToString().StartsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                result = true;
            }
            return result;
        }

        public static bool DoesNotStartWith(object firstParam, object secondParam)
        {
            var result = false;
            if (firstParam.ToString().StartsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                result = true;
            }
            return !result;
        }

        public static bool EndsWith(object firstParam, object secondParam)
        {
            var result = false;
            if (firstParam.ToString().EndsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                result = true;
            }
            return result;
        }

        public static bool DoesNotEndWith(object firstParam, object secondParam)
        {
            var result = false;
            if (firstParam.ToString().EndsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                result = true;
            }
            return !result;
        }

        /// <summary>
        /// Compares the string forms ignoring case ordinally, so the number 5 and the string "5"
        /// are equal.
        /// </summary>
        public static bool IsEqual(object firstParam, object secondParam)
        {
            var result = false;
            if (firstParam.ToString().Equals(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                result = true;
            }
            return result;
        }

        public static bool NotEqual(object firstParam, object secondParam)
        {
            var result = false;
            if (firstParam.ToString().Equals(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                result = true;
            }
            return !result;
        }

        /// <summary>
        /// The second argument is the pattern, and matching is case-sensitive and unanchored, so
        /// "a.txt" with the pattern \.txt succeeds. An invalid pattern is logged at info level and
        /// gives false instead of throwing.
        /// </summary>
        public static bool MatchesRegex(object firstParam, object secondParam)
        {
            var result = false;
            try
            {
                if (Regex.Match(firstParam.ToString(), secondParam.ToString()).Success)
                {
                    result = true;
                }
            }
            catch (Exception)
            {
                Logger.FileAnalysisAgent.InfoFormat("Regex invalid pattern");
            }
            return result;
        }
    }
}
