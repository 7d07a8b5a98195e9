namespace Constants
{
    /// <summary>
    /// The Agent's scheduled tasks, numbered as in SchedulerTaskId.
    /// </summary>
    public enum ScheduleTaskId
    {
        ReportProfileFetch = SchedulerTaskId.REPORT_PROFILE_QUERY,
        UIAliveCheck = SchedulerTaskId.UI_PROCESS_ALIVE_CHECK,
        DriverHealthCheck = SchedulerTaskId.FAP_DRIVER_HEALTH_CHECK_QUERY
    }
}
