using System;
using BravaTix.Log;
using System.Security.Principal;
using System.Security.AccessControl;
using Newtonsoft.Json.Linq;

namespace BravaTix.EventValidation
{
	public class OwnerSID : Field
	{
		public override void setValue(Object valueFromServer)
		{
			Int64 objectId = (Int64)((JObject)valueFromServer)["OBJECT_ID"];
			value = objectId;
		}

		/// <summary>
		/// Returns a generatedBy code: User or Others when the rule's direction holds, otherwise
		/// Nothing.
		/// </summary>
		public override Object getEventMapData(Event eventMap)
		{
			String ownerSID = null;
			if (eventMap.eventMap["OwnerSID"] == null)
			{
				// Reading the owner queries the file's ACL; if the file is gone or inaccessible,
				// this throws.
				ownerSID = System.IO.File.GetAccessControl(eventMap.LocalPath()).GetOwner(typeof(SecurityIdentifier)).ToString();
				//need to cache the sid as an optimization
				eventMap.eventMap["OwnerSID"] = ownerSID;
			}
			else
			{
				ownerSID = (String)eventMap.eventMap["OwnerSID"];
			}

			Int64 result = (Int64)Constants.generatedBy.Nothing;

			switch ((Int64)value)
			{
				case (Int64)Constants.eventUser.eventByMe:
					if (eventMap.UserSID().ToString().Equals(ownerSID, StringComparison.OrdinalIgnoreCase))
						result = (Int64)Constants.generatedBy.User;
					break;
				case (Int64)Constants.eventUser.eventByOthers:
					if (!eventMap.UserSID().ToString().Equals(ownerSID, StringComparison.OrdinalIgnoreCase))
						result = (Int64)Constants.generatedBy.Others;
					break;
			}

			//to optimize for notification window update this property in the event Map, since this can be computed only once
			eventMap.eventMap["EventGeneratedBy"] = result;

			return result;
		}
	}
}
