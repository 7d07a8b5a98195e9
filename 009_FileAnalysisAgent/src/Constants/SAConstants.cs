/*
 * Holds the string keys, relative folder and file paths, and enums shared by the agent's
 * configuration, schedule and business-hour code. Each key must match the name used in the JSON
 * the agent reads and writes, character for character. The paths start with "..\\", so they
 * resolve against the process's current working directory.
 */
namespace FileAnalysisAgent.Constants
{
    public class SAConstants
    {
        /// <summary>
        /// Keys of one schedule's JSON. ScheduleInfo reads SCHEDULE_ID, COLLECTOR_ID,
        /// SCHEDULE_NAME, IS_ENABLED and INPUT_OBJECT from it, and unboxes the first two as long.
        /// </summary>
        public const string COLLECTOR_ID = "COLLECTOR_ID";
        public const string SA_CONFIGURATIONS = "SA_CONFIGURATIONS";
        public const string COLLECTOR_CONFIGURATIONS = "COLLECTOR_CONFIGURATIONS";
        public const string SCHEDULE_CONFIGURATIONS = "SCHEDULE_CONFIGURATIONS";
        public const string AGENT_CLASS = "AGENT_CLASS";
        public const string IS_ENABLED = "IS_ENABLED";
        public const string COLLECTION_UNIQUE_ID = "COLLECTION_UNIQUE_ID";
        public const string SCHEDULE_ID = "SCHEDULE_ID";
        public const string TIME_INFO = "TIME_INFO";
        public const string INPUT_OBJECT = "INPUT_OBJECT";
        public const string SA_CONF_LOC = "..\\SAProfiles";
        public const string SA_DUMP_LOC = "..\\SADump";
        public const string OD_DUMP_LOC = "..\\ODDump";

        /// <summary>
        /// Folder of per-schedule status files named SCH_&lt;id&gt;.txt, which ScheduleInfo writes
        /// after each run and reads before the next.
        /// </summary>
        public const string SA_STATUS_LOC = "..\\SAStatus\\";
        /// <summary>
        /// Folder of per-schedule configuration files named CollectionSchedule_&lt;id&gt;, which
        /// CollectionScheduleManager.Initialize reloads.
        /// </summary>
        public const string SA_SCHEDULE_LOC = "..\\SASchedules\\";
        public const string FILE_FOLDER_NAME = "FileFolderName";
        public const string PARENT_PATH = "PARENT_PATH";

        /// <summary>
        /// From here on, the constant names differ from their string values: SIZE is "FileSize" and
        /// LAST_MODIFIED_TIME is "LastWriteTime". Search by value when tracing a key.
        /// </summary>
        public const string SIZE = "FileSize";
        public const string CREATION_TIME= "CreationTime";
        public const string LAST_ACCESSED_TIME = "LastAccessTime";
        public const string LAST_MODIFIED_TIME = "LastWriteTime";

        public const string ATTRIBUTES = "FileAttributes";
        public const string FILE_EXTENSION = "FileTypeExtension";
        public const string OWNER = "OwnerSID";
        public const string JOURNAL_STATE_FOLDER = "..\\JournalState\\";
        public const string JOURNAL_STATE_PATH = "..\\JournalState\\Journal_";
        /// <summary>
        /// These keys are named after the fields of the NTFS USN change journal data record.
        /// </summary>
        public const string FirstUsn = "FirstUsn";
        public const string LowestValidUsn = "LowestValidUsn";
        public const string MaxUsn = "MaxUsn";
        public const string NextUsn = "NextUsn";
        public const string UsnJournalID = "UsnJournalID";
        public const string MaximumSize = "MaximumSize";
        public const string AllocationDelta = "AllocationDelta";
        public const string SECURITY_ID = "SECURITY_ID"; // winmft
        public const string IS_DIRECTORY = "IsDirectory";
        public const string FULL_PATH = "LocalPath";
        public const string FILE_ID = "FILE_ID"; //winmft
        public const string PARENT_ID = "PARENT_ID"; // winmft
        public const string DRIVE_LETTER = "DRIVE_LETTER";
        public const string YEAR_CREATED = "YEAR_CREATED";//linux
        public const string OriginatingTime = "OriginatingTime";
        public const string CollectorsInfo = "CollectorsInfo";
        public const string ConfiguredDrives = "ConfiguredDrives";
        public const string AGENT_CLASS_NAME = "AGENT_CLASS_NAME";
        public const string TABLE_PREFIX = "TABLE_PREFIX";
        public const string ALIAS_NAME = "ALIAS_NAME";
        public const string COLLECTOR_TYPE = "COLLECTOR_TYPE";
        public const string SchedulesInfo = "SchedulesInfo";
        public const string SCHEDULE_NAME = "SCHEDULE_NAME";
        public const string IsStale = "IsStale";
        public const string IsNonBusiness = "IsNonBusiness";
        public const string IncidentResults = "IncidentResults";
        public const string IsIncident = "IsIncident";
        public const string IsHidden = "IsHidden";
        public const string NodeIndex = "NodeIndex";
        public const string SECURITY_UNIQUE_KEY = "SECURITY_UNIQUE_KEY";
        public const string NODE_UNIQUE_KEY = "NODE_UNIQUE_KEY";

        /// <summary>
        /// The value is "IsDelete", without the final d.
        /// </summary>
        public const string IsDeleted = "IsDelete";

        public const string LOCAL_PATH_LENGTH = "LP_LENGTH";
        public const string FILE_FOLDER_NAME_LENGTH = "N_LENGTH";
        public const string SUBLEVEL = "SUBLEVEL";
        public const string PARENT_NAME = "P_NAME";
        /// <summary>
        /// ScheduleInfo reads this key from a schedule's configuration and copies its value into
        /// the schedule's InputObject.
        /// </summary>
        public const string PAUSE_DURING_BUSINESS_HOURS = "PAUSE_DURING_BUSINESS_HOURS";
        /// <summary>
        /// A configuration update carries the business-hour JSON under this key, and
        /// BusinessHoursManager.UpdateConf reads it from there.
        /// </summary>
        public const string BUSINESS_HOURS_SETTINGS = "BUSINESS_HOURS_SETTINGS";

        public const string ALL_CONFIGURED_DRIVES_LOC = "..\\conf\\file-analysis-configured-drives.conf";
        /// <summary>
        /// BusinessHoursManager reads this file on first use and overwrites it on every update that
        /// carries settings.
        /// </summary>
        public const string BUSINESS_HOUR_LOC = "..\\conf\\file-analysis-business-hours.conf";
        public const string SA_INTERIM_STATE = "..\\SAStatus\\ScheduleInterimState\\";
        #region Enums

        /// <summary>
        /// UNKNOWN_ERROR is 0, so an ErrorCode left at its default reads as unknown; the other
        /// members are 1 to 4 in order.
        /// </summary>
        public enum ErrorCode
        {
            UNKNOWN_ERROR = 0,
            UNABLE_TO_GET_FULL_PATH,
            ACCESS_DENIED_WHEN_ITERATING_THROUGH_FOLDER,
            DIRECTORY_NOT_FOUND,
            SCAN_STOPPED,
        }

        /// <summary>
        /// INVALID is 0. ScheduleInfo.CanBeRun returns it when nothing should run.
        /// </summary>
        public enum ScanMode
        {
            INVALID = 0,
            FULL_SCAN,
            RESUME,
        }

        /// <summary>
        /// Enum.Parse reads this from the cs_status entry of a status map and accepts either the
        /// name or the number, for example "4" for PAUSED. SUCCESS and ERROR move a schedule to its
        /// next run time; PAUSED makes it resume.
        /// </summary>
        public enum ScheduleStatus
        {
            NOT_RUNNING = 0,
            RUNNING,
            ERROR,
            SUCCESS,
            PAUSED
        }

        #endregion
    }
}

namespace FileAnalysisAgent.Constants
{
    /// <summary>
    /// Keys of an on-demand or specific-inode request.
    /// </summary>
    public static class Constant
    {
        public const string REPORT_INPUT = "REPORT_INPUT";
        public const string REPORT_ID = "REPORT_ID";
        public const string SERVER_ID = "SERVER_ID";
        /// <summary>
        /// COLLECTION_UNIQUE_ID, ALIAS_NAME and DRIVE_LETTER hold the same strings as the
        /// SAConstants keys of the same names.
        /// </summary>
        public const string COLLECTION_UNIQUE_ID = "COLLECTION_UNIQUE_ID";
        public const string FOLDERS = "FOLDERS";
        public const string USERS = "USERS";
        public const string PERMISSION = "PERMISSION";
        public const string ALIAS_NAME = "ALIAS_NAME";
        public const string STALE_FILES = "STALE_FILES";
        public const string NON_BUSINESS_FILES = "NON_BUSINESS_FILES";
        public const string INODE_LIST = "INODE_LIST";
        public const string DRIVE_LETTER = "DRIVE_LETTER";
    }

    public static class BusinessHoursConstants
    {
        // Numbered as the server sends them: 1 is Sunday.
        public enum BusinessDays
        {
            /// <summary>
            /// isBusinessHour adds one to the .NET DayOfWeek, where Sunday is 0, so Saturday's 6
            /// becomes 7 here.
            /// </summary>
            Sunday = 1,
            Monday = 2,
            Tuesday = 3,
            Wednesday = 4,
            Thursday = 5,
            Friday = 6,
            Saturday = 7
        }
    }
}
