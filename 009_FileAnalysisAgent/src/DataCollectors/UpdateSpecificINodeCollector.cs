/*
 * Re-reads chosen file records by inode number on a single drive. Update makes sure the enumerator
 * is a SpecificInodeReader, rebuilds the criteria, and works out the stale cutoff and the set of
 * non-business extensions from the configuration. Run turns the INODE_LIST JSON into a List<uint>
 * inside the input map and saves the drive letter before the on-demand base Run. CheckCondition
 * sets the stale and non-business flags on each record, then filters FileRecord items through the
 * criteria and sends other types to the base.
 */
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.DataCollectors;
using FileAnalysisAgent.DataCollectors.Criteria;
using FileAnalysisAgent.DataCollectors.FileSystemEnumerators;
using FileAnalysisAgent.Log;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Utility;

namespace FileAnalysisAgent.DataCollectors
{
    class UpdateSpecificINodeCollector : OndemandCollector
    {
        long staleThreshold;
        string driveLetter;
        HashSet<string> nonBusinessList = new HashSet<string>();

        public UpdateSpecificINodeCollector(Hashtable _reportConf) : base(_reportConf)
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
            // Any other enumerator type is replaced, and the replacement is logged as an error.
            if (FSEnumerator == null || !(FSEnumerator is SpecificInodeReader))
            {
                Logger.FileAnalysisAgent.ErrorFormat("Wrong FSEnumerator specified for specific inode collector. Defaulting to SpecificInodeReader");
                FSEnumerator = new SpecificInodeReader(_reportConf, this);
            }
            criteriaManager = new CriteriaManager(_reportConf, false);
            if (_reportConf.ContainsKey("STALE_FILES"))
            {
                long staleInterval =(long)_reportConf[Constant.STALE_FILES];
                // Worked out again on every Update, so a configuration change moves the cutoff.
                // Example: STALE_FILES of -30 gives the Unix seconds of 30 days before now.
                staleThreshold = (long)DateTime.Now.AddDays(staleInterval).Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            }
            else
                this.staleThreshold = (long)DateTime.Now.AddDays(-365).Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            if (_reportConf.ContainsKey(Constant.NON_BUSINESS_FILES))
            {
                // Only the first array element is used; its "value" array becomes the extension
                // set. An empty array keeps the previous set.
                List<Object> nonBusFiles_json = Utility.JsonAPI.JsonArrayToObjectList(_reportConf[Constant.NON_BUSINESS_FILES].ToString());
                if (nonBusFiles_json.Count > 0)
                {
                    Hashtable nonBus = Utility.JsonAPI.JsonToHashtable(nonBusFiles_json[0].ToString());
                    List<string> config = Utility.JsonAPI.JsonArrayToStringList(nonBus["value"].ToString());
                    nonBusinessList =  new HashSet<string>(config);
                }
            }
        }

        public override Hashtable Run(CollectionParams inputObject)
        {
            try
            {
                Hashtable inputMap = inputObject.getMap();
                JObject reportInput = (JObject)inputMap[Constant.REPORT_INPUT];
                List<uint> inodeList = new List<uint>();
                if (inputMap.ContainsKey(Constant.INODE_LIST))
                {
                    foreach (var item in Utility.JsonAPI.JsonToArrayList(inputMap[Constant.INODE_LIST].ToString()))
                    {
                        // A negative or non-numeric entry makes uint.Parse throw; the catch logs
                        // it, INODE_LIST is not replaced, and the run still goes on.
                        inodeList.Add(uint.Parse(item.ToString()));
                    }

                }
                if (inputMap.ContainsKey(Constant.DRIVE_LETTER))
                    this.driveLetter = inputMap[Constant.DRIVE_LETTER].ToString();
                // Replaces the JSON text with the parsed list, so anything reading INODE_LIST
                // later gets a List<uint>.
                inputMap[Constant.INODE_LIST] = inodeList;

            }
            catch (Exception pe)
            {
                // Unlike the base class, a parse error here does not stop the run; base.Run is
                // still called.
                Logger.FileAnalysisAgent.ErrorFormat("Unable to run od reports for report " + reportId + pe.ToString());
            }
            return base.Run(inputObject);
        }

        public override SAConstants.ScheduleStatus GenerateReport(CollectionParams inputObject)
        {
            SAConstants.ScheduleStatus status = SAConstants.ScheduleStatus.SUCCESS;


            try
            {
                // driveLetter is null if no input map has supplied DRIVE_LETTER.
                status = FSEnumerator.LoopThroughFiles(this.driveLetter, inputObject);
            }
            catch (ThreadInterruptedException )
            {
                Logger.FileAnalysisAgent.InfoFormat("thread interrupted " + Thread.CurrentThread.Name);
                status = SAConstants.ScheduleStatus.ERROR;
            }
            return status;
        }

        public override void CheckCondition(object fileRecord, Type objectType, Hashtable inputMap, Hashtable outputMap)
        {
            if (((FileRecord)fileRecord).fileRecordStruct.LastAccessedTime < this.staleThreshold)
                ((FileRecord)fileRecord).fileRecordStruct.IsStale = true;
            else
                ((FileRecord)fileRecord).fileRecordStruct.IsStale = false;

            String fileExt = ((FileRecord)fileRecord).fileRecordStruct.FileExtension;
            // The extension is matched exactly against the configured strings, using the default
            // case-sensitive comparer.
            if (this.nonBusinessList.Contains(fileExt))
                ((FileRecord)fileRecord).fileRecordStruct.IsNonBusiness = true;
            else
                ((FileRecord)fileRecord).fileRecordStruct.IsNonBusiness = false;
            if (objectType.Equals(typeof(FileRecord)))
            {
                this.CheckCondition((FileRecord)fileRecord);
                // Returning here skips the base class's per-root counting for FileRecord items.
                return;
            }
            // Other types go to the base dispatch, which needs a "parent" entry in inputMap.
            base.CheckCondition(fileRecord, objectType, inputMap, outputMap);

        }
        public virtual void CheckCondition(FileRecord file)
        {
            if (criteriaManager.CheckCriteria(file))
            {
                AddReportData(file.ToMap());
            }
        }

    }
}
