using System;
using System.IO;
using System.Collections;
using BravaTix.Log;
using Newtonsoft.Json.Linq;
using Utility;

namespace BravaTix.EventValidation
{
	public class CreationTime : Field
	{

		/// <summary>
		/// Stores a cutoff in Unix seconds, as event times are: now minus INPUT times VALUE hours.
		/// With INPUT 2 and VALUE 24 the interval is 48 × 3,600 = 172,800 seconds.
		/// </summary>
		public override void setValue(Object valueFromServer)
		{
			Hashtable dateFilter = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString());
			Hashtable periodValue = Utility.JsonAPI.JsonToHashtable(dateFilter["PERIOD"].ToString());

			interval = Convert.ToInt64(dateFilter["INPUT"]) * Convert.ToInt64(periodValue["VALUE"])
				* 60 * 60;

            // Moved forward to the time of each check, so the window slides as time passes.
            Int64 rangeFilter = Utility.Helpers.TimeUtil.CurrentTimeSeconds() - interval;

			value = rangeFilter;
		}

		private Int64 interval;

		public override Object getEventMapData(Event eventMap)
		{
			value = Utility.Helpers.TimeUtil.CurrentTimeSeconds() - interval;
			string creationTime = eventMap.eventMap["CreationTime"].ToString();
			//when file is being deleted file creation time will be set as 0.
			// so we need to get the value directly from the file info
			if (creationTime.Equals("0"))
			{
				FileInfo info = eventMap.GetFileInfo();

				if (info != null)
				{
					creationTime = Utility.Helpers.TimeUtil.ToUnixTime(info.CreationTime.ToFileTimeUtc()).ToString();
				}
			}

			//need to update the value with the new value if any change has happened
			eventMap.eventMap["CreationTime"] = creationTime;

			return Convert.ToInt64(creationTime);
		}
	}
}
