/*
 * Matches when the event text starts with the rule text, compared ordinally and ignoring case.
 */
using System;

namespace BravaTix.EventValidation
{
	public class StartsWith : operators
	{
		public bool checkEvent(Object eventValue, Object ruleValue)
		{
			Boolean isAction = false;

			if (eventValue.ToString().StartsWith(ruleValue.ToString(), StringComparison.OrdinalIgnoreCase))
			{
				isAction = true;
			}

			return isAction;
		}
	}
}
