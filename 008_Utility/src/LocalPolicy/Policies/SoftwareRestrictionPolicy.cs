/*
 * Reads and writes Software Restriction Policy data in the machine section of the local group
 * policy registry, through one static policy object shared by all instances. Rule keys are found
 * by taking a constant path template and replacing its SECURITY_LEVEL token with a level: either a
 * named allow or block constant, or the numeric SRPSecurityLevel value. ApplyRule first builds the
 * policy root through CreateSoftwareRestrictionPolicy when isSoftwareRestrictionPolicyPresent
 * reports it missing. It then writes the rule's values under the path that the SRPRule carries.
 * DeleteSoftwareRestrictionPolicy removes only block-level rules that have the standard
 * description. Each writing method ends with Save, which commits its registry changes.
 */
using System;
using System.Linq;
using Utility.LocalPolicy.PolicyModels;
using Utility.LocalPolicy.PolicyModels.SoftwareRestrictionPolicyModels;
using Microsoft.Win32;
using Utility.RootTerminal;
using Utility.LocalPolicy.LocalPolicyImpl;
using Utility.LocalPolicy.PolicyConstants;
using System.IO;
using Utility.Log;

namespace Utility.LocalPolicy.Policies
{
    public class SoftwareRestrictionPolicy : ComputerGroupPolicyObject
    {

        /// <summary>
        /// This field is static, so every instance shares it and each new SoftwareRestrictionPolicy
        /// replaces it. Every method that touches the registry, except
        /// CreateSoftwareRestrictionPolicy, reads and saves through this object rather than through
        /// the instance's own base-class state.
        /// </summary>
        static ComputerGroupPolicyObject LocalGPO;
        public SoftwareRestrictionPolicy()
            : base()
        {
            // The field stays null until the first instance is built, but every method here is an
            // instance method, so construction always comes before use.
            LocalGPO = new ComputerGroupPolicyObject();
        }

        /// <summary>
        /// To check weather a software restriction policy is present on local group policy or not
        /// </summary>
        /// <returns></returns>
        public bool isSoftwareRestrictionPolicyPresent()
        {
            // When the policy is not accessible the method returns false without reading anything,
            // so callers see "absent" and "inaccessible" as the same result.
            if (GroupPolicyObject.IsLocalGpoAccessible)
            {
                // Presence depends only on whether the code identifiers key opens. Its values are
                // not checked, so an existing but empty key counts as present.
                RegistryKey rkSoftwareRestrictionPolicy = LocalGPO.GetRootRegistryKey(GroupPolicySection.Machine).OpenSubKey(SRPGPOConstants.REG_SRP_CODE_IDENTIFIERS);
                if (rkSoftwareRestrictionPolicy == null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// to check if a rule is present
        /// </summary>
        /// <param name="ruleType"></param>
        /// <returns></returns>
        public bool isRulePresent(SRPRuleType ruleType)
        {
            #region An Unrestricted Rule Exits
            RegistryKey rkAllowUnrestrictedRule = null;
            RegistryKey rkBlockUnrestrictedRule = null;
            if (GroupPolicyObject.IsLocalGpoAccessible)
            {
                // Only the allow and block levels are probed, so rules stored under any other
                // level string are not seen. A rule type other than Path or Hash leaves both keys
                // null, and the method returns false.
                if (ruleType == SRPRuleType.Path)
                {
                   rkAllowUnrestrictedRule = LocalGPO.GetRootRegistryKey(GroupPolicySection.Machine).OpenSubKey(SRPGPOConstants.REG_SRP_PATH_RULE.Replace(SRPGPOConstants.SECURITY_LEVEL, SRPGPOConstants.REG_SRP_RULE_ALLOW));
                   rkBlockUnrestrictedRule = LocalGPO.GetRootRegistryKey(GroupPolicySection.Machine).OpenSubKey(SRPGPOConstants.REG_SRP_PATH_RULE.Replace(SRPGPOConstants.SECURITY_LEVEL, SRPGPOConstants.REG_SRP_RULE_BLOCK));
                }
                else if (ruleType == SRPRuleType.Hash)
                {
                    rkAllowUnrestrictedRule = LocalGPO.GetRootRegistryKey(GroupPolicySection.Machine).OpenSubKey(SRPGPOConstants.REG_SRP_HASH_RULE.Replace(SRPGPOConstants.SECURITY_LEVEL, SRPGPOConstants.REG_SRP_RULE_ALLOW));
                    rkBlockUnrestrictedRule = LocalGPO.GetRootRegistryKey(GroupPolicySection.Machine).OpenSubKey(SRPGPOConstants.REG_SRP_HASH_RULE.Replace(SRPGPOConstants.SECURITY_LEVEL, SRPGPOConstants.REG_SRP_RULE_BLOCK));
                }
            }
            // This returns true when either level key exists, even if it holds no rule subkeys, so
            // it tests for the containers rather than for actual rules.
            if (rkAllowUnrestrictedRule != null || rkBlockUnrestrictedRule != null)
            {
                return true;
            }
            #endregion
            return false;
        }

        /// <summary>
        /// to get the number of rules present initially
        /// </summary>
        /// <param name="ruleType">RuleType</param>
        /// <param name="securityLevel">Security LEvel of the Rule</param>
        /// <returns></returns>
        public int getNumberOfRulesForCombination(SRPRuleType ruleType, SRPSecurityLevel securityLevel) { 
             RegistryKey rkRule = null;
                if (GroupPolicyObject.IsLocalGpoAccessible)
                {
                    if (ruleType == SRPRuleType.Path)
                    {
                        // The numeric enum value becomes the level text that replaces the
                        // SECURITY_LEVEL token: Unrestricted gives "262144" and Disallowed gives
                        // "0".
                        rkRule = LocalGPO.GetRootRegistryKey(GroupPolicySection.Machine).OpenSubKey(SRPGPOConstants.REG_SRP_PATH_RULE.Replace(SRPGPOConstants.SECURITY_LEVEL, ((int)securityLevel).ToString()));
                    }
                    else if (ruleType == SRPRuleType.Hash)
                    {
                        rkRule = LocalGPO.GetRootRegistryKey(GroupPolicySection.Machine).OpenSubKey(SRPGPOConstants.REG_SRP_HASH_RULE.Replace(SRPGPOConstants.SECURITY_LEVEL, ((int)securityLevel).ToString()));
                    }
                }
                if (rkRule != null)
                {
                    // Each rule is one subkey named by its GUID, so the subkey count is the rule
                    // count. A missing level key, an unknown rule type or an inaccessible policy
                    // all return 0.
                    return rkRule.GetSubKeyNames().Count();
                }
            return 0;
        }
 
            /// <summary>
            /// to get number of path rule present initially for a particular type of security level
            /// </summary>
            /// <param name="securityLevel">Security Level</param>
            /// <returns></returns>
            public int getNumberOfPathRulePresentForType(SRPSecurityLevel securityLevel)
            {
                // This wrapper fixes the rule type to Path; the security level passes through
                // unchanged.
                return getNumberOfRulesForCombination(SRPRuleType.Path, securityLevel);
     
            }


            /// <summary>
            /// to get number of hash rule present initially for a particular type of security level
            /// </summary>
            /// <param name="securityLevel">Security LEvel</param>
            /// <returns></returns>
            public int getNumberOfHashRulePresentForType(SRPSecurityLevel securityLevel)
            {                 
                return getNumberOfRulesForCombination(SRPRuleType.Hash, securityLevel);
            }

            /// <summary>
            /// to apply the rule in the gpo
            /// </summary>
            /// <param name="rule">rule that user wants to apply to the gpo</param>
            /// <returns></returns>
            public bool ApplyRule(SRPRule rule)
            {
                // The flag starts true and is cleared by any caught failure. Later steps still run
                // after a failure, so the result tells whether every step succeeded rather than
                // stopping at the first error.
                bool ret = true;
                Logger.Common.InfoFormat("Checking if SRP exists");
                if (GroupPolicyObject.IsLocalGpoAccessible)
                {
                    // The code identifiers root is created first, so the rule key is written
                    // beneath an existing policy. CreateSoftwareRestrictionPolicy saves its own
                    // object before the writes below.
                    if (isSoftwareRestrictionPolicyPresent() == false)
                    {
                        Logger.Common.InfoFormat("Software restriction policy not present. So creating SRP befor applying rule");
                        CreateSoftwareRestrictionPolicy();
                    }

                    Logger.Common.InfoFormat("Applying rule");
                    RegistryKey rkLocalMachineGP = null;
                    try
                    {
                        rkLocalMachineGP = LocalGPO.GetRootRegistryKey(GroupPolicySection.Machine);
                    }
                    catch (Exception e) { 
                        Logger.Common.InfoFormat("Error while opening the root registry key of the machine section of local gpo. Excpetion : " + e.Message);
                        ret = false;
                    }
                    RegistryKey rkRule = null;
                    // Only an Add rule writes anything. For any other value the method goes
                    // straight to Save and still returns true.
                    if (rule.ruleToDo == SRPRuleToDo.Add)
                    {
                        try
                        {
                            Logger.Common.InfoFormat("Adding the rule");
                            // CreateSubKey opens the key if it already exists, so applying the
                            // same rule object twice overwrites its values instead of adding a
                            // second key. Each new-rule SRPRule gets a fresh GUID, so separate
                            // objects make separate keys.
                            rkRule = rkLocalMachineGP.CreateSubKey(rule.registryPath);
                        }
                        catch (Exception e) { 
                            Logger.Common.InfoFormat("Adding the rule failed"); 
                            Logger.Common.InfoFormat("Error while creating sub key for the rule in the local gpo. Excpetion : " + e.Message);
                            ret = false;
                        }
                        if (rule.ruleType == SRPRuleType.Path)
                        {
                            try
                            {
                                rkRule.SetValue(SRPGPOConstants.DESCRIPTION, rule.description, RegistryValueKind.String);
                                // The timestamp is DateTime.Now as a Windows FILETIME, meaning
                                // 100-nanosecond intervals since 1601, and it is stored as a
                                // QWORD.
                                rkRule.SetValue(SRPGPOConstants.LAST_MODIFIED, DateTime.Now.ToFileTime(), RegistryValueKind.QWord);
                                rkRule.SetValue(SRPGPOConstants.SAFER_FLAGS, rule.saferFlags, RegistryValueKind.DWord);
                                // A path rule stores its path as plain text in ITEM_DATA.
                                rkRule.SetValue(SRPGPOConstants.ITEM_DATA, rule.itemData, RegistryValueKind.String);
                            }
                            catch (Exception e)
                            {
                                Logger.Common.InfoFormat("Error in setting registry values under : " + rule.registryPath);
                                Logger.Common.InfoFormat(" Exception : " + e.Message);
                                ret = false;
                            }

                        }
                        else
                        {
                            // These hash-rule writes sit outside any try block. An exception here,
                            // including a FormatException from convertHashStringToByteArray,
                            // reaches the caller before the SHA256 subkey is written or Save runs.
                            rkRule.SetValue(SRPGPOConstants.DESCRIPTION, rule.description, RegistryValueKind.String);
                            rkRule.SetValue("FriendlyName", rule.friendlyName, RegistryValueKind.String);
                            rkRule.SetValue("HashAlg", rule.hashAlgMD5, RegistryValueKind.DWord);
                            // The MD5 hash arrives as comma-separated decimal bytes and is stored
                            // as REG_BINARY.
                            rkRule.SetValue(SRPGPOConstants.ITEM_DATA, convertHashStringToByteArray(rule.md5HashString), RegistryValueKind.Binary);
                            rkRule.SetValue("ItemSize", rule.itemSize, RegistryValueKind.QWord);
                            rkRule.SetValue(SRPGPOConstants.LAST_MODIFIED, DateTime.Now.ToFileTime(), RegistryValueKind.QWord);
                            rkRule.SetValue(SRPGPOConstants.SAFER_FLAGS, rule.saferFlags, RegistryValueKind.DWord);
                            // The SHA-256 hash goes in its own SHA256 subkey beneath the rule key,
                            // with its own HashAlg and ITEM_DATA. ItemSize, the flags and the
                            // description stay on the parent key.
                            RegistryKey rkSha256 = rkRule.CreateSubKey("SHA256");
                            try
                            {
                                rkSha256.SetValue("HashAlg", rule.hashAlgSHA256, RegistryValueKind.DWord);
                                rkSha256.SetValue(SRPGPOConstants.ITEM_DATA, convertHashStringToByteArray(rule.sha256HashString), RegistryValueKind.Binary);
                            }
                            catch (Exception e)
                            {
                                Logger.Common.InfoFormat("Error in setting registry values under : " + rule.registryPath + "\\SHA256");
                                Logger.Common.InfoFormat(" Exception : " + e.Message);
                                ret = false;
                            }
                        }
                    }
                    // Save runs even when a step above failed, so values written before the
                    // failure stay committed while ret reports false.
                    LocalGPO.Save();
                    Logger.Common.InfoFormat("Apply rule success");
                }
                else {
                    Logger.Common.InfoFormat("GPO : Access Denied");
                    ret = false;
                }
                return ret;
            }


            /// <summary>
            /// to convert hash string to byte array to store into registry
            /// </summary>
            /// <param name="commaSeparatedByteArrayString"></param>
            /// <returns></returns>
            public byte[] convertHashStringToByteArray(String commaSeparatedByteArrayString)
            {
                // Example: "12,255,0" splits into three parts and becomes {12, 255, 0}. Byte.Parse
                // throws FormatException for an empty part (from "" or a trailing comma) or for
                // non-numeric text, and OverflowException for a value above 255. A null input
                // throws on Split.
                string[] hasStringAsStringArray = commaSeparatedByteArrayString.Split(new char[] { ',' });
                int size = hasStringAsStringArray.Length;
                byte[] byteArray = new byte[size];
                for (int i = 0; i < size; i++)
                {
                    byteArray[i] = Byte.Parse(hasStringAsStringArray[i]);
                }
                return byteArray;
            }

            /// <summary>
            /// Creates a simple software restriction policy on the local group policy and sets the policy to allow all rules by default
            /// </summary>
            public void CreateSoftwareRestrictionPolicy()
            {
                // If the code identifiers key already exists, the method returns at once, so its
                // current values are never overwritten here.
                if (isSoftwareRestrictionPolicyPresent() == true)
                {
                    Logger.Common.InfoFormat( "Software restriction policy already present. So exiting");
                    return;
                }
                if (GroupPolicyObject.IsLocalGpoAccessible)
                {
                    // This new local object shadows the static field, so the writes and the Save
                    // below go through this instance, not the shared one.
                    ComputerGroupPolicyObject LocalGPO = new ComputerGroupPolicyObject();
                    using (RegistryKey rkLocalMachineGP = LocalGPO.GetRootRegistryKey(GroupPolicySection.Machine))
                    {
                        RegistryKey rkSRPCodeIdentifiers = null;
                        try
                        {
                            // Failures here and in the value writes below are only logged, so the
                            // method returns normally either way.
                            rkSRPCodeIdentifiers = rkLocalMachineGP.CreateSubKey(SRPGPOConstants.REG_SRP_CODE_IDENTIFIERS);
                        }
                        catch (Exception e) { 
                             Logger.Common.InfoFormat("Error in creating the registry path" + SRPGPOConstants.REG_SRP_CODE_IDENTIFIERS);
                             Logger.Common.InfoFormat(" Exception : " + e.Message);
                        }
                        try
                        {
                            // These four values make up the policy root. They share one try block,
                            // so a failure skips the remaining values and is logged without being
                            // rethrown.
                            rkSRPCodeIdentifiers.SetValue(SRPGPOConstants.DEFAULT_LEVEL, SRPGPOConstants.DEFAULT_LEVEL_VALUE);
                            rkSRPCodeIdentifiers.SetValue(SRPGPOConstants.EXECUTABLE_TYPES, SRPGPOConstants.EXECUTABLE_TYPES_VALUE, RegistryValueKind.MultiString);
                            rkSRPCodeIdentifiers.SetValue(SRPGPOConstants.POLICY_SCOPE, SRPGPOConstants.POLICY_SCOPE_VALUE);
                            rkSRPCodeIdentifiers.SetValue(SRPGPOConstants.TRANSPORT_ENABLED, SRPGPOConstants.TRANSPORT_ENABLED_VALUE);
                        }
                        catch(Exception e)
                        {
                            Logger.Common.InfoFormat("Error in setting registry values under : " + SRPGPOConstants.REG_SRP_CODE_IDENTIFIERS);
                            Logger.Common.InfoFormat(" Exception : " + e.Message);
                        }
                    }
                    LocalGPO.Save();
                }
            }


            /// <summary>
            /// deletes the software restriction policy in case its already present or new one created
            /// </summary>
            public void DeleteSoftwareRestrictionPolicy()
            {
                // Nothing is deleted unless the code identifiers key exists.
                if (isSoftwareRestrictionPolicyPresent() == false)
                {
                    Logger.Common.InfoFormat( "Software restriction policy not present. So exiting");
                    return;
                }
                if (GroupPolicyObject.IsLocalGpoAccessible)
                {
                    Logger.Common.InfoFormat( "Software restriction policy present. So deleting");
                    using (RegistryKey rkLocalMachineGP = LocalGPO.GetRootRegistryKey(GroupPolicySection.Machine))
                    {
                        try
                        {
                            // Only block-level path and hash rules are considered. Allow-level
                            // rules, and the code identifiers key with its values, remain after
                            // this runs.
                            RegistryKey rkOpenSubKey = rkLocalMachineGP.OpenSubKey(SRPGPOConstants.REG_SRP_PATH_RULE.Replace(SRPGPOConstants.SECURITY_LEVEL, SRPGPOConstants.REG_SRP_RULE_BLOCK));
                            if (rkOpenSubKey != null)
                            {
                                string[] subKeyNames = rkOpenSubKey.GetSubKeyNames();
                                foreach (string subKeyName in subKeyNames)
                                {

                                    // A rule is removed only if its description equals
                                    // DESCRIPTION_VALUE, the text that SRPRule's new path and hash
                                    // constructors give every rule. Rules with other descriptions
                                    // survive.
                                    if (rkOpenSubKey.OpenSubKey(subKeyName).GetValue(SRPGPOConstants.DESCRIPTION).Equals(SRPGPOConstants.DESCRIPTION_VALUE))
                                    {
                                        // The level path plus the subkey name forms the full rule
                                        // path, in the same way SRPRule builds registryPath by
                                        // appending its GUID to the template.
                                        rkLocalMachineGP.DeleteSubKeyTree(SRPGPOConstants.REG_SRP_PATH_RULE.Replace(SRPGPOConstants.SECURITY_LEVEL, SRPGPOConstants.REG_SRP_RULE_BLOCK) + subKeyName);
                                    }
                                }
                            }
                            RegistryKey rkOpenSubKeyHash = rkLocalMachineGP.OpenSubKey(SRPGPOConstants.REG_SRP_HASH_RULE.Replace(SRPGPOConstants.SECURITY_LEVEL, SRPGPOConstants.REG_SRP_RULE_BLOCK));
                            if (rkOpenSubKeyHash != null)
                            {
                                string[] subKeyNames = rkOpenSubKeyHash.GetSubKeyNames();
                                foreach (string subKeyName in subKeyNames)
                                {
                                    if (rkOpenSubKeyHash.OpenSubKey(subKeyName).GetValue(SRPGPOConstants.DESCRIPTION).Equals(SRPGPOConstants.DESCRIPTION_VALUE))
                                    {
                                        rkLocalMachineGP.DeleteSubKeyTree(SRPGPOConstants.REG_SRP_HASH_RULE.Replace(SRPGPOConstants.SECURITY_LEVEL, SRPGPOConstants.REG_SRP_RULE_BLOCK) + subKeyName);
                                    }
                                }
                            }

                        }
                        catch (Exception e)
                        {
                            // One try covers both loops, so an exception on any rule ends the
                            // whole pass and leaves the remaining block rules in place.
                            Logger.Common.InfoFormat("Error in deleting the registry tree" + SRPGPOConstants.REG_SRP_CODE_IDENTIFIERS);
                            Logger.Common.InfoFormat(" Exception : " + e.Message);
                        }
                    }
                    // Save is reached even after the catch above has run, so it commits any
                    // deletions made before the exception.
                    LocalGPO.Save();
                }
            }
        }
    }
