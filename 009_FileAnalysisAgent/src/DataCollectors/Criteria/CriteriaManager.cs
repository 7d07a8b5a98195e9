/*
 * Decides whether a scanned item is kept and flags it as an incident when an enabled incident
 * profile of the matching kind validates it. CriteriaManager works from a copy of the profiles
 * held by IncidentProfileManager. The copy is taken at construction when incidents are processed,
 * or on the first check that finds it null or empty. File records are tested against custom-file
 * profiles and drive information against custom-drive profiles. Each match sets the item's
 * incident flag and adds that profile's ID to the item's result list. Security descriptors and
 * hashtables pass every check, apart from gaining a default IS_EXCESSIVE entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.DataCollectors.IncidentProfiles;
using FileAnalysisAgent.Log;
using Utility;

namespace FileAnalysisAgent.DataCollectors.Criteria
{
    public class Criteria
    {
        public string Operator;
        public Object value;
        public string ParameterKey;

        public Criteria(Hashtable criteriaMap)
        {
        }

        public void CheckCriteria(FileRecord fileRecord)
        {
        }
    }

    public class CriteriaManager
    {
        /// <summary>
        /// Profile type codes compared with each profile's profileType: 8 selects profiles applied
        /// to file records, 9 those applied to drive information.
        /// </summary>
        private const long ProfileCustomFile = 8L;
        private const long ProfileCustomDrive = 9L;

        public List<Criteria> criteriaList = new List<Criteria>();
        /// <summary>
        /// Snapshot made with the Dictionary copy constructor; while it is null or empty it is
        /// fetched again on every check.
        /// </summary>
        private Dictionary<long, IncidentProfile> profileMap;

        public CriteriaManager(Hashtable criteriaMap)
        {
        }

        public CriteriaManager(Hashtable criteriaMap, bool processIncidents)
        {
            if (processIncidents)
            {

                profileMap =
                    new Dictionary<long, IncidentProfile>(IncidentProfileManager.Instance.GetProfiles());
            }
        }

        public bool CheckCriteria(Hashtable file)
        {
            
            return true;
        }

        /// <summary>
        /// A profile that throws is logged by name and skipped, so the remaining profiles still
        /// run. Any other failure is logged once. The method returns true in every case.
        /// </summary>
        public bool CheckCriteria(DriveInformation file)
        {
            try
            {
                
                var incidentResults = new List<long>();
                if (profileMap == null || profileMap.Count == 0)
                {
                    profileMap =
                    new Dictionary<long, IncidentProfile>(IncidentProfileManager.Instance.GetProfiles());
                }
                if (profileMap != null)
                {
                    foreach (var incidentProfileMap in profileMap)
                    {
                        try
                     {
                    if (incidentProfileMap.Value.isEnabled &&
                        incidentProfileMap.Value.profileType.Equals(ProfileCustomDrive) &&
                        incidentProfileMap.Value.Validate(file))
                        {
                            file.IsIncident = true;
                            incidentResults.Add(incidentProfileMap.Value.ID);
                        }
                        }
                        catch (Exception e)
                        {
                            Logger.FileAnalysisAgent.ErrorFormat("error in processing incident " + incidentProfileMap.Value.name);
                        }
                    }
                }
                // The result list is attached only when the item is flagged; with no match the
                // existing value is left alone.
                if (file.IsIncident)
                {
                    file.IncidentResults = incidentResults;
                }
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("error in processing incidents ");
            }
            
            return true;
        }

        /// <summary>
        /// Returns false to drop a record and true to keep it. Records named exactly $BadClus or
        /// pagefile.sys (case-sensitive) are dropped, as are records marked deleted. Unlike the
        /// drive overload, an exception from a profile's Validate is not caught here and leaves the
        /// method.
        /// </summary>
        public bool CheckCriteria(FileRecord file)
        {
            if (file.fileRecordStruct.FileFolderName != null) {
                var nodeName = file.fileRecordStruct.FileFolderName;
                if (nodeName.Equals("$BadClus") || nodeName.Equals("pagefile.sys")) {
                    return false;
                }
            }
            if (file.fileRecordStruct.isDeleted) {
                return false;
            }
            var incidentResults = new List<long>();
            if (profileMap == null || profileMap.Count == 0)
            {
                profileMap =
                    new Dictionary<long, IncidentProfile>(IncidentProfileManager.Instance.GetProfiles());
            }
            if (profileMap != null)
            {
                foreach (var incidentProfileMap in profileMap)
                {
                    if (incidentProfileMap.Value.isEnabled &&
                        incidentProfileMap.Value.profileType.Equals(ProfileCustomFile) &&
                        incidentProfileMap.Value.Validate(file))
                    {
                        file.fileRecordStruct.isIncident = true;
                        incidentResults.Add(incidentProfileMap.Value.ID);
                    }
                }
            }
            if (file.fileRecordStruct.isIncident)
            {
                file.fileRecordStruct.incidentResults = incidentResults;
            }
            return true;
        }

        /// <summary>
        /// Adds IS_EXCESSIVE as false only when the key is absent, so a value already set is kept,
        /// then defers to the hashtable overload, which returns true.
        /// </summary>
        public bool CheckCriteria(SecurityDescriptor file)
        {
            if (!file.map.ContainsKey("IS_EXCESSIVE"))
            {
                file.map.Add("IS_EXCESSIVE", false);
            }
            return CheckCriteria(file.map);
        }
    }
}
