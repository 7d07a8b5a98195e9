/*
 * Integer IDs that name scheduled tasks; each value is distinct, running from 100 to 110 and
 * skipping 101, so a new task needs a number not already listed.
 */
namespace Constants
{
    public static class SchedulerTaskId
    {
        public const int FAP_SERVER_AGENT_INFO_QUERY = 100;
        public const int REPORT_PROFILE_QUERY=102;
        public const int FAP_SERVER_ALIVE_CHECK = 103;
        public const int FAP_SERVER_RUN_REPORTS = 104;
        public const int ENDPOINT_PRINTER_MONITOR = 105;
        public const int ENDPOINT_GET_CONFIG = 106;
		public const int TRUNCATE_OLD_LOG_FILES = 107;
        public const int UI_PROCESS_ALIVE_CHECK = 108;
        public const int FAP_DRIVER_HEALTH_CHECK_QUERY = 109;
        public const int FAP_DRIVER_HEALTH_COMMAND = 110;
    }
}
