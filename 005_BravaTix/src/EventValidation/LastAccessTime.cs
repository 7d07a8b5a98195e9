using System;
using System.IO;
using System.Collections;
using BravaTix.Log;
using Newtonsoft.Json.Linq;
using Utility;


namespace BravaTix.EventValidation
{
	public class LastAccessTime : Field
	{

		/// <summary>
		/// Cutoff in Unix seconds, as event times are: now minus INPUT × VALUE hours. For example,
		/// INPUT 3 and VALUE 1 give 10,800 seconds.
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
			string lastAccessTime = eventMap.eventMap["LastAccessTime"].ToString();
			//when file is being deleted file lastAccessTime time will be set as 0.
			// so we need to get the value directly from the file info
			if (lastAccessTime.Equals("0"))
			{
				FileInfo info = eventMap.GetFileInfo();

				if (info != null)
				{
					lastAccessTime = Utility.Helpers.TimeUtil.ToUnixTime(info.LastAccessTime.ToFileTimeUtc()).ToString();
				}
			}

			//need to update the value with the new value if any change has happened
			eventMap.eventMap["LastAccessTime"] = lastAccessTime;

			return Convert.ToInt64(lastAccessTime);
		}
	}
}
