/*
 * A rule field whose value is the Int64 OBJECT_VALUE read from a server JObject; events supply
 * their ClassificationId, or 0 when that key is missing or null.
 */
using System;
using BravaTix.Log;
using Newtonsoft.Json.Linq;

namespace BravaTix.EventValidation
{
	public class FileClassification : Field
	{

		public override void setValue(Object valueFromServer)
		{
			Int64 Id = (Int64)((JObject)valueFromServer).GetValue("OBJECT_VALUE");
			value = Id;
		}

		public override Object getEventMapData(Event eventMap)
		{
			Int64 result = 0;

			if (eventMap.eventMap.ContainsKey("ClassificationId") && eventMap.eventMap["ClassificationId"] != null)
			{
              result = Convert.ToInt64(eventMap.eventMap["ClassificationId"]);
			}

			return result;
		}
	}
}
