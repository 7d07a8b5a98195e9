namespace Constants
{
    public static class EndpointConstants
    {
        public enum EndpointProfileType
        {
            PROFILE = 0,
            INCIDENT = 1,
            FILE_COPY = 2,
            STORAGE_CONTROL = 3
        }
    }
}
