/*
 * A rule field that stores the server value as text and reads the TypeOfObject entry from the
 * event map.
 */
using System;

namespace BravaTix.EventValidation
{
	public class TypeOfObject : Field
	{
		public override void setValue(Object valueFromServer)
		{
			string objType = valueFromServer.ToString();
			value = objType;
		}

		public override Object getEventMapData(Event eventMap)
		{

			return eventMap.eventMap["TypeOfObject"];

		}
	}
}
