/*
 * Models one Software Restriction Policy rule as the registry data that ApplyRule writes, with
 * enums for the rule type, the action and the security level. Two constructors take every stored
 * value of an existing rule. The other two build a new path or hash rule by generating a GUID,
 * deriving its registry path and filling in defaults from SRPGPOConstants.
 */
using System;

namespace Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels
{

    /// <summary>
    /// The upper-case names are aliases with the same values (PATH equals Path and HASH_MD5_SHA1
    /// equals Hash), so a comparison against either name matches both.
    /// </summary>
    public enum SRPRuleType
    {
        Path,
        Hash,
        PATH = Path,
        HASH_MD5_SHA1 = Hash
    }
    public enum SRPRuleToDo
    {
        Add,
        DISALLOWED = Add
    }

    /// <summary>
    /// The numeric value is written into registry paths as decimal text, so Disallowed gives "0"
    /// and Unrestricted gives "262144". Changing these numbers changes where rules are stored and
    /// counted.
    /// </summary>
    public enum SRPSecurityLevel
    {
        Disallowed = 0,
        Unrestricted = 262144,
        DISALLOWED = Disallowed
    }

    public class SRPRule
    {

        public SRPRuleType ruleType { get; private set; }
        public SRPRuleToDo ruleToDo { get; private set; }
        public SRPSecurityLevel securityLevel { get; private set; }
        public string registryPath { get; private set; }
        public string guid { get; private set; }
        public string description { get; private set; }
        /// <summary>
        /// This is the only property with a public setter; every other property can be set only
        /// through a constructor.
        /// </summary>
        public long lastModified { get; set; }
        public int saferFlags { get; private set; }
        public string itemData { get; private set; }
        public string friendlyName { get; private set; }
        public string md5HashString { get; private set; }
        public string sha256HashString { get; private set; }
        public int hashAlgMD5 { get; private set; }
        public int hashAlgSHA256 { get; private set; }
        public long itemSize { get; private set; }
        // to be used to save existing blocked path
        public SRPRule(SRPRuleType ruleType, SRPRuleToDo ruleToDo, SRPSecurityLevel securityLevel, string registryPath, string guid, string description, long lastModified, int saferFlags, string itemData)
        {
            this.ruleType = ruleType;
            this.ruleToDo = ruleToDo;
            this.securityLevel = securityLevel;
            this.registryPath = registryPath;
            this.itemData = itemData;
            this.guid = guid;
            this.description = description;
            this.lastModified = lastModified;
            this.saferFlags = saferFlags;
        }
        // to be used to save existing blocked hash
        public SRPRule(SRPRuleType ruleType, SRPRuleToDo ruleToDo, SRPSecurityLevel securityLevel, string registryPath, string guid, string description, long lastModified, int saferFlags, string friendlyName, string md5HashString, string sha256HashString, int hashAlgMD5, int hashAlgSHA256, long itemSize)
        {
            this.ruleType = ruleType;
            this.ruleToDo = ruleToDo;
            this.securityLevel = securityLevel;
            this.registryPath = registryPath;
            this.guid = guid;
            this.description = description;
            this.lastModified = lastModified;
            this.saferFlags = saferFlags;
            this.friendlyName = friendlyName;
            this.md5HashString = md5HashString;
            this.sha256HashString = sha256HashString;
            this.hashAlgMD5 = hashAlgMD5;
            this.hashAlgSHA256 = hashAlgSHA256;
            this.itemSize = itemSize;
        }

        // to be used to create a new path rule
        public SRPRule(SRPRuleType ruleType, SRPRuleToDo ruleToDo, SRPSecurityLevel securityLevel, String path)
        {
            this.ruleType = ruleType;
            this.ruleToDo = ruleToDo;
            this.securityLevel = securityLevel;
            itemData = path;

            // Add gets a new GUID wrapped in braces, which makes each new rule's key unique. Any
            // other action falls back to a fixed name, so such rules at the same level share one
            // key.
            if (ruleToDo == SRPRuleToDo.Add)
            {
                guid = "{" + System.Guid.NewGuid().ToString() + "}";
            }
            else
            {
                guid = "GUID";
            }

            // Example: a Disallowed path rule replaces the SECURITY_LEVEL token with "0" and
            // appends the braced GUID. The result is the key that ApplyRule creates and that
            // DeleteSoftwareRestrictionPolicy later finds.
            registryPath = PolicyConstants.SRPGPOConstants.REG_SRP_PATH_RULE.Replace(PolicyConstants.SRPGPOConstants.SECURITY_LEVEL, ((int)securityLevel).ToString()) + guid;
            // DeleteSoftwareRestrictionPolicy matches this standard description when it decides
            // which block rules to remove.
            description = PolicyConstants.SRPGPOConstants.DESCRIPTION_VALUE;
            lastModified = PolicyConstants.SRPGPOConstants.LAST_MODIFIED_INITIAL_VALUE;
            saferFlags = PolicyConstants.SRPGPOConstants.SAFER_FLAGS_VALUE;
            // SRPRule does not override ToString, so this prints the type's full name to the
            // console.
            Console.WriteLine(ToString());
        }
        // to be used to create a new hash rule
        public SRPRule(SRPRuleType ruleType, SRPRuleToDo ruleToDo, SRPSecurityLevel securityLevel, string friendlyName, string md5HashString, string sha256HashString, long itemSize)
        {
            this.ruleType = ruleType;
            this.ruleToDo = ruleToDo;
            this.securityLevel = securityLevel;
            this.md5HashString = md5HashString;
            this.sha256HashString = sha256HashString;
            this.itemSize = itemSize;
            this.friendlyName = friendlyName;

            if (ruleToDo == SRPRuleToDo.Add)
            {
                guid = "{" + System.Guid.NewGuid().ToString() + "}";
            }
            else
            {
                guid = PolicyConstants.SRPGPOConstants.GUID;
            }

            // This uses the same derivation as path rules but starts from the hash template. The
            // two hash strings stay as comma-separated text until ApplyRule converts them to
            // bytes.
            registryPath = PolicyConstants.SRPGPOConstants.REG_SRP_HASH_RULE.Replace(PolicyConstants.SRPGPOConstants.SECURITY_LEVEL, ((int)securityLevel).ToString()) + guid;
            description = PolicyConstants.SRPGPOConstants.DESCRIPTION_VALUE;
            lastModified = PolicyConstants.SRPGPOConstants.LAST_MODIFIED_INITIAL_VALUE;
            saferFlags = PolicyConstants.SRPGPOConstants.SAFER_FLAGS_VALUE;
            hashAlgMD5 = PolicyConstants.SRPGPOConstants.MD5HASH_ALG;
            hashAlgSHA256 = PolicyConstants.SRPGPOConstants.SHA256_HASH_ALG;
            Console.WriteLine(ToString());
        }
    }
}
