/*
 * Matches when the event text contains the rule text, ignoring case because both are lowered
 * first.
 */
using System;

namespace BravaTix.EventValidation
{
	public class Contains : operators
	{

		public bool checkEvent(Object eventValue, Object ruleValue)
		{
			Boolean isAction = false;

			if (eventValue.ToString().ToLower().Contains(ruleValue.ToString().ToLower()))
			{
				isAction = true;
			}

			return isAction;
		}

	}
}
