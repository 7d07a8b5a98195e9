/*
 * Matches when the trimmed event text equals any entry of the rule's string list, ignoring case; a
 * null event or rule value gives false.
 */
using System;
using System.Collections.Generic;

namespace BravaTix.EventValidation
{
	public class In : operators
	{
		public bool checkEvent(Object eventValue, Object ruleValue)
		{
			Boolean isAction = false;
			if (ruleValue != null && eventValue != null)
			{
				List<string> rValue = (List<string>)ruleValue;

				foreach (string rule in rValue)
				{
					// Quotes become spaces that Trim removes at the ends, so "42" in quotes
					// compares as 42.
					string rVal = rule.Replace('"', ' ');

					if (eventValue.ToString().Trim().
						Equals(rVal.Trim(), StringComparison.OrdinalIgnoreCase))
					{
						isAction = true;
						break;
					}
				}
			}

			return isAction;
		}
	}
}
