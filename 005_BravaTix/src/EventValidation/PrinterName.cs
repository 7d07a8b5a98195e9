/*
 * A rule field that stores the server value as text and reads the PrinterName entry from the event
 * map.
 */
using System;

namespace BravaTix.EventValidation
{
	public class PrinterName : Field
	{
		public override void setValue(Object valueFromServer)
		{
			string name = valueFromServer.ToString();
			value = name;
		}

		public override Object getEventMapData(Event eventMap)
		{

			return eventMap.eventMap["PrinterName"];

		}
	}
}
