/*
 * Converts Windows FILETIME values, which count 100-nanosecond ticks since 1601 UTC, into whole
 * Unix seconds, and applies that in place to the timestamp fields of a process-monitor event map.
 */
using System;

namespace Agent.Common
{
    public static class TimeUtil
    {
        /// <summary>
        /// FromFileTimeUtc reads the ticks, the 1970 epoch is subtracted and fractional seconds are
        /// truncated. E.g. 116444736000000000 gives 0, and 10,000,000 ticks more gives 1; negative
        /// ticks throw ArgumentOutOfRangeException.
        /// </summary>
        public static long ToUnixTime(long ticks)
        {
            return (long)((DateTime.FromFileTimeUtc(ticks) - new DateTime(1970, 1, 1)).TotalSeconds);
        }

        /// <summary>
        /// OriginatingTime and CompletionTime must be boxed Int64 and are always converted; the
        /// three file times may arrive as decimal strings and are parsed first. A zero file time
        /// stays 0 rather than becoming a negative Unix time. A missing key or bad cast is logged
        /// and stops the rest, leaving earlier fields already converted.
        /// </summary>
        public static void UpdateTimeStampToUnixTimeStamp(Utility.ProcessMonitor.Event evt)
        {
            try
            {
                Int64 originatingTimeFileTime = (Int64)evt.eventMap["OriginatingTime"];
                Int64 completionTimeFileTime = (Int64)evt.eventMap["CompletionTime"];

                evt.eventMap["OriginatingTime"] = ToUnixTime(originatingTimeFileTime);
                evt.eventMap["CompletionTime"] = ToUnixTime(completionTimeFileTime);

                if (evt.eventMap["CreationTime"].GetType().Equals(typeof(string)))
                {
                    evt.eventMap["CreationTime"] = Int64.Parse(evt.eventMap["CreationTime"].ToString());
                }
                if ((Int64)evt.eventMap["CreationTime"] != 0)
                {
                    evt.eventMap["CreationTime"] = ToUnixTime((Int64)evt.eventMap["CreationTime"]);
                }

                if (evt.eventMap["LastAccessTime"].GetType().Equals(typeof(string)))
                {
                    evt.eventMap["LastAccessTime"] = Int64.Parse(evt.eventMap["LastAccessTime"].ToString());
                }
                if ((Int64)evt.eventMap["LastAccessTime"] != 0)
                {
                    evt.eventMap["LastAccessTime"] = ToUnixTime((Int64)evt.eventMap["LastAccessTime"]);
                }

                if (evt.eventMap["LastWriteTime"].GetType().Equals(typeof(string)))
                {
                    evt.eventMap["LastWriteTime"] = Int64.Parse(evt.eventMap["LastWriteTime"].ToString());
                }
                if ((Int64)evt.eventMap["LastWriteTime"] != 0)
                {
                    evt.eventMap["LastWriteTime"] = ToUnixTime((Int64)evt.eventMap["LastWriteTime"]);
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Event.ErrorFormat("Exception in UpdateTimeStampToUnixTimeStamp : {0}", ex);
            }
        }//End of UpdateTimeStampToUnixTimeStamp
    }//End of class
}//End of namespace
