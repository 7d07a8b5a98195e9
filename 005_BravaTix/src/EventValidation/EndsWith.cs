/*
 * Matches when the event text ends with the rule text, compared ordinally and ignoring case.
 */
using System;

namespace BravaTix.EventValidation
{
	public class EndsWith : operators
	{

		public bool checkEvent(Object eventValue, Object ruleValue)
		{
			Boolean isAction = false;

			if (eventValue.ToString().EndsWith(ruleValue.ToString(), StringComparison.OrdinalIgnoreCase))
			{
				isAction = true;
			}

			return isAction;
		}


	}
}
