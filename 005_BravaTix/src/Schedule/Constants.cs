namespace BravaTix.Schedule
{
    /// <summary>
    /// Scheduler task ids of the endpoint agent. Inside this namespace the name Constants means
    /// this class, so it also carries the channel types the schedule callbacks compare.
    /// </summary>
    public static class Constants
    {
        public static class BackgroundTaskType
        {
            public const int BackgroundTaskType_OutChannelAliveCheck = global::Constants.SchedulerTaskId.FAP_SERVER_ALIVE_CHECK;
        }

        public static class MessengerChannelType
        {
            public const global::Constants.MessengerChannelType HTTP = global::Constants.MessengerChannelType.HTTP;
            public const global::Constants.MessengerChannelType HTTPS = global::Constants.MessengerChannelType.HTTPS;
        }
    }
}
