namespace Constants
{
    /// <summary>
    /// Numeric values travel between processes, so existing members must keep their numbers and new
    /// ones take the next free value; UNDEFINED sits mid-range, so numbers alone do not mark
    /// validity.
    /// </summary>
    public enum IpcNotifType{
        SERVER_CONF = 0,
        REPORT_CONF = 1,
        EXCLUDE_CONF = 2,
        PROTOCOL_INFO = 3,
        FA_REQ_SERVER_CONF = 4,
        FA_REQ_REPORT_CONF = 5,
        FA_REQ_EXCLUDE_CONF = 6,
        SERVER_REPORT_CONF = 7,
        TEST_COMMUNICATION = 8,
        GENERATE_ONDEMAND_REPORT = 9,
        ENABLE_DISABLE_DEBUGLOG = 10,
        SHUTDOWN = 11,
        UNDEFINED = 12,
        ADDIN_CONF = 13,
        ADDIN_DATA = 14,
        CLASSIFICATION_INFO = 15,
        CONTEXT_FILENAME = 16,
        CONTEXT_DATA = 17,
        EXTENSION_DATA = 18,
        UPDATE_ENDPOINT_CONF = 19,
        CLIPBOARD_DATA=20,
        ENDPOINT_CONF = 21,
        NOTIFY_USER_CONF = 22,
        JALRENOR_UI_INFO = 23,
        ENDPOINT_PROFILE_CONF = 24,
        ENDPOINT_REGISTRY_CONF = 25,
        USB_RESPONSE = 26
    }
}
