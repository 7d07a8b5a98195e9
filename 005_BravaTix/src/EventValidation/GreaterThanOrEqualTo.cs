/*
 * Matches when the event value is at least the rule value; both must be boxed Int64, because they
 * are unboxed directly.
 */
using System;

namespace BravaTix.EventValidation
{
    public class GreaterThanOrEqualTo : operators
    {
        public bool checkEvent(Object eventValue, Object ruleValue)
        {
            Boolean isEvent = false;

            if ((Int64)(eventValue) >= (Int64)(ruleValue))
            {
                isEvent = true;
            }

            return isEvent;
        }
    }
}
