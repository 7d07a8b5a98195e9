using System;

namespace BravaTix.EventValidation
{
	/// <summary>
	/// Page count stored as text, so numeric operators cannot cast it to Int64.
	/// </summary>
	public class TotalPages : Field
	{
		public override void setValue(Object valueFromServer)
		{
			string pages = valueFromServer.ToString();
			value = pages;
		}

		public override Object getEventMapData(Event eventMap)
		{
			return eventMap.eventMap["TotalPages"];
		}
	}
}
