/*
 * Matches when the event value exceeds the rule value; both must be boxed Int64 to unbox.
 */
using System;
using BravaTix.Log;

namespace BravaTix.EventValidation
{
	public class GreaterThan : operators
	{
		public bool checkEvent(Object eventValue, Object ruleValue)
		{
			Boolean isEvent = false;

            
			if ((Int64)(eventValue) > (Int64)(ruleValue))
			{
				isEvent = true;
			}

            return isEvent;
		}
	}
}
