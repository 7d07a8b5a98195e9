/*
 * A rule field that stores the server's IP list as text and reads the ClientIpList entry from the
 * event map.
 */
using System;

namespace BravaTix.EventValidation
{
	public class ClientIpList : Field
	{
		public override void setValue(Object valueFromServer)
		{
			string iplistValue = valueFromServer.ToString();
			value = iplistValue;
		}

		public override Object getEventMapData(Event eventMap)
		{

			return eventMap.eventMap["ClientIpList"];
		}
	}
}
