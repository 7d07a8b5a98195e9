/*
 * A rule field whose value is a list of share ids taken from the sharesList entry of the server
 * JSON; events supply their FolderID as an Int64, or null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BravaTix.Log;
using Newtonsoft.Json.Linq;

namespace BravaTix.EventValidation
{
	public class ObjectId : Field
	{

		public override void setValue(Object valueFromServer)
		{
			if (valueFromServer != null)
			{
				Hashtable objectIdValue = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString());

				if (objectIdValue.ContainsKey("sharesList"))
				{
					String tmp = objectIdValue["sharesList"].ToString();
					// The first and last characters (the brackets) are dropped and the rest is
					// split on commas, so "[3,7]" gives "3" and "7".
					List<string> fileShareIDs = new List<string>(tmp.Substring(1, tmp.Length - 2).Split(','));
					value = fileShareIDs;
				}
			}
			else
			{
				value = null;
			}
		}

		public override Object getEventMapData(Event eventMap)
		{
			if (eventMap.eventMap["FolderID"] != null)
			{
				return (Int64)eventMap.eventMap["FolderID"];
			}

			return null;
		}
	}
}
