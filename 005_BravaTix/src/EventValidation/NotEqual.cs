/*
 * True unless the event and rule texts are equal, compared ordinally and ignoring case.
 */
using System;

namespace BravaTix.EventValidation
{
	public class NotEqual : operators
	{
		public bool checkEvent(Object eventValue, Object ruleValue)
		{

			Boolean isAction = false;
			if (eventValue.ToString().Equals(ruleValue.ToString(), StringComparison.OrdinalIgnoreCase))
				isAction = true;

			return !isAction;
		}
	}
}
