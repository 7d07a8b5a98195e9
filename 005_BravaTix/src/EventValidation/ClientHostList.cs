/*
 * A rule field that stores the server's host list as text and reads the ClientHostList entry from
 * the event map.
 */
using System;

namespace BravaTix.EventValidation
{
	public class ClientHostList : Field
	{
		public override void setValue(Object valueFromServer)
		{
			string hostlistValue = valueFromServer.ToString();
			value = hostlistValue;
		}

		public override Object getEventMapData(Event eventMap)
		{

			return eventMap.eventMap["ClientHostList"];
		}
	}
}
