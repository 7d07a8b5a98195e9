namespace Utility.LocalPolicy.PolicyConstants
{
    /// <summary>
    /// Software restriction policy keys and values. The rule templates hold SECURITY_LEVEL, which
    /// is replaced by the level number, and end in a separator because the rule GUID follows.
    /// </summary>
    public static class SRPGPOConstants
    {
        public const string REG_SRP_CODE_IDENTIFIERS = @"Software\Policies\Microsoft\Windows\Safer\CodeIdentifiers";
        public const string SECURITY_LEVEL = "SECURITY_LEVEL";
        public const string REG_SRP_PATH_RULE = REG_SRP_CODE_IDENTIFIERS + @"\" + SECURITY_LEVEL + @"\Paths\";
        public const string REG_SRP_HASH_RULE = REG_SRP_CODE_IDENTIFIERS + @"\" + SECURITY_LEVEL + @"\Hashes\";
        public const string REG_SRP_RULE_ALLOW = "262144";
        public const string REG_SRP_RULE_BLOCK = "0";
        public const string DESCRIPTION = "Description";
        public const string DESCRIPTION_VALUE = "Endpoint application blocking rule";
        public const string LAST_MODIFIED = "LastModified";
        public const string SAFER_FLAGS = "SaferFlags";
        public const string ITEM_DATA = "ItemData";
        public const string DEFAULT_LEVEL = "DefaultLevel";
        public const string EXECUTABLE_TYPES = "ExecutableTypes";
        public const string POLICY_SCOPE = "PolicyScope";
        public const string TRANSPORT_ENABLED = "TransparentEnabled";
        public const string GUID = "GUID";
        public const int DEFAULT_LEVEL_VALUE = 262144;
        public const int POLICY_SCOPE_VALUE = 0;
        public const int TRANSPORT_ENABLED_VALUE = 1;
        public const int SAFER_FLAGS_VALUE = 0;
        public const int MD5HASH_ALG = 0x8003;
        public const int SHA256_HASH_ALG = 0x800C;
        public const long LAST_MODIFIED_INITIAL_VALUE = 0L;
        public static readonly string[] EXECUTABLE_TYPES_VALUE = { "ADE", "ADP", "BAS", "BAT", "CHM", "CMD", "COM", "CPL", "CRT", "EXE", "HLP", "HTA", "INF", "INS", "ISP", "LNK", "MDB", "MDE", "MSC", "MSI", "MSP", "MST", "OCX", "PCD", "PIF", "REG", "SCR", "SHS", "URL", "VB", "WSC" };
    }
}
