/*
 * Matches when the event value is at or below the rule value, both converted to Int64.
 */
using System;

namespace BravaTix.EventValidation
{
	public class Before:operators
	{
		public bool checkEvent(Object eventValue,Object ruleValue)
		{

			Boolean isEvent = false;

            if (Convert.ToInt64(eventValue) <= Convert.ToInt64(ruleValue))
			{
				isEvent = true;
			}

            return isEvent;
		}
	}
}
