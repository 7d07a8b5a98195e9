using System;

namespace BravaTix.EventValidation
{
	/// <summary>
	/// Page counts are compared as Int64, as the numeric operators unbox them.
	/// </summary>
	public class TotalPages : Field
	{
		public override void setValue(Object valueFromServer)
		{
			string pages = valueFromServer.ToString();
			value = Convert.ToInt64(pages);
		}

		public override Object getEventMapData(Event eventMap)
		{
			return Convert.ToInt64(eventMap.eventMap["TotalPages"]);
		}
	}
}
