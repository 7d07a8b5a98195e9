namespace Constants
{
    /// <summary>
    /// The name picks the message class (Utility.Ipc.Messages.&lt;name&gt;), so values stay distinct.
    /// </summary>
    public enum IpcMessageType
    {
        AsyncStringMessage = 0,
        SyncStringMessage = 1,
        ASYNC = 2,
        REQUEST = 3,
        MESSAGE = 4,
        CONF = 5
    }
}
