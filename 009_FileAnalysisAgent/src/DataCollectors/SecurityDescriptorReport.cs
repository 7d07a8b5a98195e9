/*
 * Walks the configured drives through a pluggable enumerator. Each security descriptor it yields
 * is flagged as excessive when an access-allowed ACE grants a selected permission to a user named
 * in a permission rule. Configuration sets the enumerator type, the criteria manager and the
 * parsed rule list, both at construction and on UpdateConf. Descriptors of type SecurityDescriptor
 * are then deduplicated by SECURITY_UNIQUE_KEY within one run and passed to AddReportData if the
 * criteria manager accepts them. The key set and the hit counter reset at the end of
 * GenerateReport.
 */
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.DataCollectors.Criteria;
using FileAnalysisAgent.DataCollectors.FileSystemEnumerators;
using FileAnalysisAgent.Log;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Utility;

namespace FileAnalysisAgent.DataCollectors
{
    class SecurityDescriptorReport : DefaultCollector
    {
        /// <summary>
        /// Counts descriptors skipped because their key was already seen; it is logged and zeroed
        /// after each run.
        /// </summary>
        long cacheHitCount = 0;
        /// <summary>
        /// Permission rules; Update replaces each entry's users value with a HashSet of SIDs.
        /// </summary>
        public List<Hashtable> rules = new List<Hashtable>();
        /// <summary>
        /// Keys of the descriptors already checked in the current run.
        /// </summary>
        HashSet<string> securityKeyHashSet = new HashSet<string>();

        public SecurityDescriptorReport(Hashtable _reportConf) : base(_reportConf)
        {
            Update(_reportConf);
        }

        public override void UpdateConf(Hashtable _reportConf)
        {
            base.UpdateConf(_reportConf);
            Update(_reportConf);
        }
        private void Update(Hashtable _reportConf)
        {
            string ENUMERATORTYPE = (string)_reportConf["FSEnumerator"];
            // The enumerator class is loaded by type name from the configuration and receives this
            // collector as its constructor argument.
            FSEnumerator = (IFSEnumerator)Activator.CreateInstance(Type.GetType(ENUMERATORTYPE), new object[] { this });
            criteriaManager = new CriteriaManager(_reportConf);
            // Without this key, rules keeps its earlier list, which is empty on first
            // construction.
            if (_reportConf.ContainsKey("PERMISSION_CRITERIA"))
            {
                rules = JsonAPI.JsonArrayToHashtableList((string)_reportConf["PERMISSION_CRITERIA"]);
                foreach (Hashtable rule in rules)
                {
                    // Turning the JSON array into a HashSet gives constant-time SID lookups for
                    // each ACE.
                    rule["users"] = new HashSet<string>(JsonAPI.JsonArrayToStringList(rule["users"].ToString()));
                }
            }
        }

        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams InputObject)
        {
            List<string> driveLetter = CollectorManager.Instance.ConfiguredDrives.Values.ToList();
            var status = FSEnumerator.LoopThroughFiles(driveLetter, InputObject);
            Logger.FileAnalysisAgent.InfoFormat(("Security cache hit count: " + cacheHitCount));
            cacheHitCount = 0L;
            // A fresh key set means the next run checks every descriptor again.
            securityKeyHashSet = new HashSet<string>();
            return status;
        }

        public override void CheckCondition(Object fileRecord, Type objectType, Hashtable inputMap, Hashtable outputMap)
        {
            SecurityDescriptor securityDescriptor = (SecurityDescriptor)fileRecord;
            try
            {
                Hashtable dacl = (Hashtable)securityDescriptor.map["DACL"];
                List<Hashtable> aceList = new List<Hashtable>();
                // A descriptor without a DACL or an ACE list is treated as having no ACEs, so only
                // the dispatch below runs.
                if (dacl != null)
                {
                    if (dacl.ContainsKey("ACE_MAP_LIST"))
                    {
                        aceList = (List<Hashtable>)dacl["ACE_MAP_LIST"];
                    }
                }
                bool addBeneficiary = false;
                foreach (Hashtable ace in aceList)
                {
                    try
                    {
                        // Type 0 is the access-allowed ACE. The (byte) unbox throws if the value
                        // was stored as another numeric type, and that error is caught and logged
                        // for this ACE only.
                        if (((byte)ace["ACE_TYPES"]).Equals((byte)0))
                        {
                            AccessRights accessRights = new AccessRights(long.Parse(ace["ACCESS_MASK"].ToString()));
                            //map with criterias and add beneficiary and send to repository.
                            string sid = (string)ace["SID"];
                            foreach (Hashtable rule in rules)
                            {
                                // Each rule's selectedPermission is itself JSON, parsed again for
                                // each ACE, and its OBJECT_NAME is the permission name tested
                                // against the ACE mask.
                                string serverrightname = (string)(JsonAPI.JsonToHashtable(rule["selectedPermission"].ToString())["OBJECT_NAME"]);
                                if (!accessRights.Matches(serverrightname))
                                {
                                    // A rule whose permission does not match is passed over, and
                                    // the later rules are checked for this ACE.
                                    continue;
                                }
                                HashSet<string> sids = (HashSet<string>)rule["users"];
                                if (sids.Contains(sid))
                                {
                                    // The first rule whose permission and SID both match marks the
                                    // descriptor. The break here and the check below stop both
                                    // loops.
                                    addBeneficiary = true;
                                    securityDescriptor.map["IS_EXCESSIVE"] = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.FileAnalysisAgent.ErrorFormat("Error while processing ace" + JsonAPI.HashtableToJsonString(ace) + "   " + e.ToString());
                    }
                    if (addBeneficiary)
                    {
                        break;
                    }
                }


                // The excessive flag is set before dispatch, so it stays in the map even if the
                // descriptor is later skipped as a duplicate.
                if (objectType.Equals(typeof(SecurityDescriptor)))
                {
                    CheckCondition((SecurityDescriptor)fileRecord);
                }
                else
                {
                    base.CheckCondition(fileRecord, objectType, inputMap, outputMap);
                }
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("Error while processing " + JsonAPI.HashtableToJsonString(securityDescriptor.map) + "   " + e.ToString());
            }

        }

        public virtual void CheckCondition(SecurityDescriptor file)
        {
            //This is a check to avoid unnessecary serializing-deserializing operation
            if (securityKeyHashSet.Contains(file.map["SECURITY_UNIQUE_KEY"].ToString()))
            {
                cacheHitCount++;
                return;
            }
            securityKeyHashSet.Add(file.map["SECURITY_UNIQUE_KEY"].ToString());
            // Only descriptors that the criteria manager accepts are reported, through the
            // overload that takes no server id.
            if (criteriaManager.CheckCriteria(file))
            {
                Hashtable map = file.map;
                AddReportData(map);
            }
        }
        public override void stopReport()
        {
            // Stops the drive walk that GenerateReport started through LoopThroughFiles.
            FSEnumerator.stopEnumeration();
        }
    }
}
