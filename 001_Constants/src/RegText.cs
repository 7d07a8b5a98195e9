/*
 * Registry locations and value names for agent identity, server connection and crash-dump
 * settings. The two PATH constants are full key paths that begin with the hive name. The KEY_ and
 * WER_ constants are only value or subkey names, to be combined with a key.
 */
using System;

namespace Constants
{
    public static class RegText
    {
        public const string PATH_FAP = @"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP";
        /// <summary>
        /// This path points at a service entry under the SYSTEM hive, not at the SOFTWARE key
        /// above.
        /// </summary>
        public const string PATH_FSMONITOR = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\FAPMonitor";
        public const string KEY_FAP_AGENT_ID = @"AgentId";
        public const string KEY_FAP_AGENT_NAME = @"AgentName";
        public const string KEY_DOMAIN_ID = @"DomainId";
        public const string KEY_DOMAIN_NAME = @"DomainName";
        public const string KEY_FAP_SERVER_NAME = @"ServerName";
        /// <summary>
        /// The member name ends in PROT_IN, but the registry value name is Protocol.
        /// </summary>
        public const string KEY_FAP_SERVER_PROT_IN = @"Protocol";
        public const string KEY_FAP_SERVER_PORT = @"Port";
        public const string KEY_FSMONITOR_VERSION = @"Version";
        public const string KEY_FAP_SERVER_FQDN = @"ServerFQDN";
        public const string KEY_FAP_SERVER_IP = @"ServerIP";
        public const string KEY_FAP_INTERNET_FQDN = @"InternetFQDN";
        public const string KEY_FAP_INTERNET_IP = @"InternetIP";
        public const string KEY_FAP_UID = @"UID";
        public const string KEY_FAN_ENABLED = @"IsFAnEnabled";
        /// <summary>
        /// LocalDumps is the Windows Error Reporting subkey; the DumpCount, DumpFolder and DumpType
        /// values below belong beneath it.
        /// </summary>
        public const string WER_LOCAL_DUMP = @"LocalDumps";
        public const string WER_DUMP_COUNT = @"DumpCount";
        public const string WER_DUMP_FOLDER = @"DumpFolder";
        public const string WER_DUMP_TYPE = @"DumpType";
        public const string KEY_FAP_OBJECT_GUID = @"ObjectGuid";
        public const string KEY_FAP_IS_AUTO_INSTALL = @"IsEptAutoInstall";
    }
}
