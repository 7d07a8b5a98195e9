using System;

namespace Utility.Helpers
{
    public static class TimeUtil
    {
        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public static long CurrentTimeSeconds()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// FILETIME ticks (100 ns since 1601 UTC) to Unix seconds, fractions truncated.
        /// </summary>
        public static long ToUnixTime(long fileTimeUtc)
        {
            return (long)((DateTime.FromFileTimeUtc(fileTimeUtc) - new DateTime(1970, 1, 1)).TotalSeconds);
        }
    }
}
