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
		/// Cutoff in FILETIME ticks: now minus INPUT × VALUE hours, where one hour is 3,600 ×
		/// 10,000,000 ticks. For example, INPUT 3 and VALUE 1 give 108,000,000,000 ticks.
		/// </summary>
		public override void setValue(Object valueFromServer)
		{
			Hashtable dateFilter = Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString());
			Hashtable periodValue = Utility.JsonAPI.JsonToHashtable(dateFilter["PERIOD"].ToString());

			Int64 interval = Convert.ToInt64(dateFilter["INPUT"]) * Convert.ToInt64(periodValue["VALUE"])
				* 60 * 60 * 10000000;

            // Computed once at rule load, so the window does not slide as time passes.
            Int64 rangeFilter = DateTime.Now.ToFileTime() - interval;

			value = rangeFilter;
		}

		public override Object getEventMapData(Event eventMap)
		{
			string lastAccessTime = eventMap.eventMap["LastAccessTime"].ToString();
			//when file is being deleted file lastAccessTime time will be set as 0.
			// so we need to get the value directly from the file info
			if (lastAccessTime.Equals("0"))
			{
				FileInfo info = eventMap.GetFileInfo();

				if (info != null)
				{
					lastAccessTime = info.LastAccessTime.ToFileTime().ToString();
				}
			}

			//need to update the value with the new value if any change has happened
			eventMap.eventMap["LastAccessTime"] = lastAccessTime;

			return lastAccessTime;
		}
	}
}
