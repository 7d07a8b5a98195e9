using System;
using System.IO;
using System.Collections;
using BravaTix.Log;
using Newtonsoft.Json.Linq;
using Utility;


namespace BravaTix.EventValidation
{
	public class LastWriteTime : Field
	{

		/// <summary>
		/// Cutoff in Unix seconds, as event times are: now minus INPUT × VALUE hours. For example,
		/// INPUT 1 and VALUE 168 give 604,800 seconds.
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
			string lastWriteTime = eventMap.eventMap["LastWriteTime"].ToString();
			//when file is being deleted file lastWriteTime time will be set as 0.
			// so we need to get the value directly from the file info
			if (lastWriteTime.Equals("0"))
			{
				FileInfo info = eventMap.GetFileInfo();

				if (info != null)
				{
					lastWriteTime = Utility.Helpers.TimeUtil.ToUnixTime(info.LastWriteTime.ToFileTimeUtc()).ToString();
				}
			}

			//need to update the value with the new value if any change has happened
			eventMap.eventMap["LastWriteTime"] = lastWriteTime;

			return Convert.ToInt64(lastWriteTime);
		}
	}
}
