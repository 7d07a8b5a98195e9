namespace Constants
{
    /// <summary>
    /// What an agent sends to the server; each module maps its own spellings to URL paths, so
    /// spellings for one path share a value and keys inside one module's map stay distinct.
    /// </summary>
    public enum AgentToServerMsgType
    {
        GET_CONFIGURATION = 0,
        IsAlive = GET_CONFIGURATION,
        EndpointConfiguration = GET_CONFIGURATION,
        AgentServerInfo = 1,
        REQ_AGENT_SERVER_INFO = AgentServerInfo,
        AGENT_SERVER_INFO = AgentServerInfo,
        GET_POLICY = 2,
        ReportConf = GET_POLICY,
        UPDATE_REPORT_CONFIG = GET_POLICY,
        AGENT_PRIVILEGED_CONF = GET_POLICY,
        REQ_GET_PROFILE = GET_POLICY,
        EXCLUDE_CONF_DIST = 3,
        ExclusionList = EXCLUDE_CONF_DIST,
        UPDATE_EXCLUDE_CONFIG = EXCLUDE_CONF_DIST,
        AGENT_EXCL_CONF = EXCLUDE_CONF_DIST,
        AGENT_REPORTS = 4,
        StartUp = AGENT_REPORTS,
        AgentData = AGENT_REPORTS,
        HeartbeatMsg = AGENT_REPORTS,
        SEND_AGENTDATA = AGENT_REPORTS,
        AGENT_DATA = AGENT_REPORTS,
        ANALYZED_DATA = AGENT_REPORTS,
        AGENT_HTTP_REPORTS = 5,
        Communication = AGENT_HTTP_REPORTS,
        DISPLAY_STATUS = AGENT_HTTP_REPORTS,
        SEND_HTTPDATA = AGENT_HTTP_REPORTS,
        AGENT_TEST_COMMUNICATION = AGENT_HTTP_REPORTS,
        HTTP_PING = AGENT_HTTP_REPORTS,
        USB_REPORTS = 6,
        USB_SESSIONS = USB_REPORTS,
        USBSessionData = USB_REPORTS,
        SEND_USBDATA = USB_REPORTS,
        USER_REPORTS = 7,
        USER_SESSIONS = USER_REPORTS,
        UserSessionData = USER_REPORTS,
        SEND_USERACCDATA = USER_REPORTS,
        SYSTEM_INFO = 8,
        SystemInfo = SYSTEM_INFO,
        SysInfo = SYSTEM_INFO,
        SEND_SYSTEMINFODATA = SYSTEM_INFO,
        ENDPOINT_REPORTS = 9,
        EndpointData = ENDPOINT_REPORTS,
        FILE_CLASSIFICATION = ENDPOINT_REPORTS,
        PrinterDriverEvent = ENDPOINT_REPORTS,
        UsbResponseData = 10,
        usbUnBlockStatusResponse = UsbResponseData,
        UsbBlockStatus = 11,
        usbBlockStatusResponse = UsbBlockStatus
    }
}
