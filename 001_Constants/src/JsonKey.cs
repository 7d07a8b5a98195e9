/*
 * Holds the exact JSON key strings for profile, shared-folder and cluster settings as compile-time
 * constants, so every reader and writer uses one spelling per key. Several member names differ
 * from their key values, so code must use the constant itself and not the member name as text.
 */
namespace Constants
{
    public static class JsonKey
    {
		public const string ServerID = "SERVER_ID";
        public const string AUDIT_PROFILES = "auditProfiles";
        public const string ALERT_PROFILES = "alertProfiles";
        public const string INCIDENT_PROFILES = "incidentProfiles";
        public const string EXCLUDE_CONF_ID = "EXCLUDE_CONF_ID";
        public const string IS_SERVER_BASED = "IS_SERVER_BASED";
        public const string SERVER_FOLDER_LIST = "ServerFolderList";
        /// <summary>
        /// The member name says folder, but the key it stands for is SHARE_ID.
        /// </summary>
        public const string FOLDER_ID = "SHARE_ID";
        public const string LOCATION = "LOCATION";
        public const string LOCAL_PATH = "LOCAL_PATH";
        public const string IS_SHARE = "IS_SHARE";
        public const string MONITOR_SOURCE = "MONITOR_SOURCE";
        public const string LEVEL = "LEVEL";
        public const string SHARE_NAME = "SHARE_NAME";
        public const string SERVER_NAME = "SERVER_NAME";
        public const string OBJECT_TYPE = "OBJECT_TYPE";
        /// <summary>
        /// The IS_ prefix exists only in the member names: IS_ALL_FILETYPES, IS_ALL_USERS and
        /// IS_ALL_SHARES map to keys without it.
        /// </summary>
        public const string IS_ALL_FILETYPES = "ALL_FILETYPES";
        public const string FILE_TYPES = "FILE_TYPES";
        public const string IS_ALL_USERS = "ALL_USERS";
        public const string IS_ALL_SHARES = "ALL_SHARES";
        public const string IS_ALL_ACTIONS = "ALL_ACTIONS";
        public const string ALL_CONFIGURED_SHARES = "ALL_CONFIGURED_SHARES";
        public const string USERS = "USERS";
        public const string PROCESS_NAME = "PROCESS_NAME";
        public const string REPORT_PROFILE_ACTION = "REPORT_PROFILE_ACTION";
		public const string SYSTEM_FOLDERS = "SYSTEM_FOLDERS";
		public const string CLUSTER_CONF = "clusterConf";
		/// <summary>
		/// The key string drops the CAP part of the member name.
		/// </summary>
		public const string IS_CLUSTER_CAP_PROFILE = "IS_CLUSTER_PROFILE";
		public const string capServerID = "capServerID";
		public const string CLUSTER_CAP_INFO = "clusterCAPInfo";
    }
}
