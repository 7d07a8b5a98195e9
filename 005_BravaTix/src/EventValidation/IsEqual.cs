/*
 * Compares the event and rule values as strings, ordinally and ignoring case, and logs both values
 * at info level on each call.
 */
using System;
using BravaTix.Log;

namespace BravaTix.EventValidation
{
	public class IsEqual : operators
	{
		public bool checkEvent(Object eventValue, Object ruleValue)
		{
            try
            {
                
                Boolean isAction = false;
                Logger.Endpoint.InfoFormat("eventValue: {0}", eventValue);
                Logger.Endpoint.InfoFormat("ruleValue: {0}", ruleValue);
                

                if (eventValue.ToString().Equals(ruleValue.ToString(), StringComparison.OrdinalIgnoreCase))
                    isAction = true;
                return isAction;
            }
            catch (Exception ex)
            {
                // Any exception, such as ToString on a null value, is logged and counts as no
                // match.
                Logger.Endpoint.ErrorFormat("Exception: {0}",ex);
                return false;
            }
           
     	}
	}
}
