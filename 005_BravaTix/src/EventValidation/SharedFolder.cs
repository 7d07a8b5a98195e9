/*
 * A rule field that stores the server value as text and reads the SharedFolder entry from the
 * event map.
 */
using System;

namespace BravaTix.EventValidation
{
	public class SharedFolder : Field
	{
		public override void setValue(Object valueFromServer)
		{
			string share = valueFromServer.ToString();
			value = share;
		}

		public override Object getEventMapData(Event eventMap)
		{
			return eventMap.eventMap["SharedFolder"];

		}
	}
}
