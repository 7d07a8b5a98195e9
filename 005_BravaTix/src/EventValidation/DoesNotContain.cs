/*
 * The negation of Contains: true unless the lowered event text contains the lowered rule text.
 */
using System;

namespace BravaTix.EventValidation
{
	public class DoesNotContain : operators
	{
		public bool checkEvent(Object eventValue, Object ruleValue)
		{
			Boolean isAction = false;

			if (eventValue.ToString().ToLower().Contains(ruleValue.ToString().ToLower()))
			{
				isAction = true;
			}

			return !isAction;
		}
	}
}
