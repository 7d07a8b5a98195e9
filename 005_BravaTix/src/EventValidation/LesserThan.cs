/*
 * Matches when the event value is below the rule value; both must be boxed Int64.
 */
using System;

namespace BravaTix.EventValidation
{
	public class LesserThan : operators
	{
		public bool checkEvent(Object eventValue, Object ruleValue)
		{

			Boolean isEvent = false;

			if ((Int64)(eventValue) < (Int64)(ruleValue))
			{
				isEvent = true;
			}

            return isEvent;
		}
	}
}
