/*
 * The negation of In: true unless the trimmed event text equals a list entry with its quotes
 * removed.
 */
using System;
using System.Collections.Generic;

namespace BravaTix.EventValidation
{
	public class NotIn : operators
	{
		public bool checkEvent(Object eventValue, Object ruleValue)
		{
			Boolean isAction = false;

			if (ruleValue != null && eventValue != null)
			{
				List<string> rValue = (List<string>)ruleValue;

				foreach (string rule in rValue)
				{
					string rVal = rule.Replace('"', ' ');

					if (eventValue.ToString().Trim().
						Equals(rVal.Trim(), StringComparison.OrdinalIgnoreCase))
					{
						isAction = true;
						break;
					}
				}
			}
			// A null event or rule value also returns true, because isAction stays false.
			return !isAction;
		}
	}
}
