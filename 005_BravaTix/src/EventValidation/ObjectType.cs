/*
 * A rule field for file-or-folder rules. setValue stores the server's OBJECT_ID as a type code.
 * getEventMapData echoes that code back only when the event's IsDirectory flag agrees, and always
 * for Any.
 */
using System;
using System.IO;
using BravaTix.Log;
using Newtonsoft.Json.Linq;

namespace BravaTix.EventValidation
{
	public class ObjectType : Field
	{

		public override void setValue(Object valueFromServer)
		{
			Int64 objectId = (Int64)((JObject)valueFromServer)["OBJECT_ID"];
			value = objectId;

		}

		public override Object getEventMapData(Event eventMap)
		{
			// A mismatch or an unknown code gives 0.
			Int64 result = 0;
			switch ((Int64)value)
			{
				case (Int64)Constants.fileType.File:
					if (!(Boolean)eventMap.eventMap["IsDirectory"])
						result = (Int64)Constants.fileType.File;

					break;
				case (Int64)Constants.fileType.Folder:
					if ((Boolean)eventMap.eventMap["IsDirectory"])
						result = (Int64)Constants.fileType.Folder;
					break;

				case (Int64)Constants.fileType.Any:
					result = (Int64)Constants.fileType.Any;
					break;
			}
			return result;
		}
	}
}
