/*
 * Runs one scan of a schedule and reports its progress and totals. Run stores the collection
 * parameters, then PreRun resets counters, deletes earlier dump files for the schedule and sends
 * an opening packet. GenerateReport, which subclasses override, yields the final status, and
 * PostRun flushes every per-server Packetizer and writes counts and times into ReportConf, which
 * Run returns. Subclasses feed rows through AddReportData, which creates a Packetizer for each new
 * server id. UpdateConf reads the configuration Hashtable and keeps a copy in objectPrototype so
 * Clone can build a fresh collector of the same concrete type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;
using log4net;
using FileAnalysisAgent.Log;
using System.Timers;
using FileAnalysisAgent.DataCollectors.Criteria;
using FileAnalysisAgent.DataCollectors.FileSystemEnumerators;
using FileAnalysisAgent.DataCollectors.Message;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.DataForwarders;
using FileAnalysisAgent.Common;

namespace FileAnalysisAgent.DataCollectors
{
    public abstract partial class DefaultCollector
    {
        private Object syncRW = new Object();
        private static Object syncEventDataStoreRW = new Object();

        private long reportGenerationID;
        private SAConstants.ScheduleStatus status;
        private long packetCount;
        /// <summary>
        /// Returned by Run and never cleared, so its keys persist between runs; the lss_* keys are
        /// only written on SUCCESS and so keep the values of the last successful run.
        /// </summary>
        private Hashtable ReportConf = new Hashtable();
        protected Hashtable StatusMap = new Hashtable();

        public long SchedulerID { get { return CollectionParamsObj.ScheduleId; } }

        private long startTime;
        private long endTime;

        public MessageQueue MessageQueue = new MessageQueue();
        public long collectorID;

        public long PacketCount { get { return packetCount; } set { packetCount = value; } }
        protected long reportId;

        protected long serverid;
        /// <summary>
        /// One Packetizer per server id, filled on demand by AddReportData and flushed by PostRun.
        /// </summary>
        public Dictionary<long, Packetizer> packetizerTable = new Dictionary<long, Packetizer>();
        protected string serverName;
        /// <summary>
        /// Copy of the last configuration passed to UpdateConf; Clone hands it to the new
        /// instance's constructor.
        /// </summary>
        public Hashtable objectPrototype = new Hashtable();
        protected IFSEnumerator FSEnumerator;
        public CriteriaManager criteriaManager = null;
        private bool isEnabled;
        public bool IsEnabled { get { return isEnabled; } set { this.isEnabled = value; } }

        private bool isOndemand;

        protected long dumpCount;
        public long DumpCount { get { return dumpCount; } set { dumpCount = value; } }
        public SAConstants.ScheduleStatus Status { get { return status; } set { this.status = value; } }
        public string currentlyProcessingRootDirectory;
        public long currentCount;
        public long ReportGenerationID { get { return reportGenerationID; } set { this.reportGenerationID = value; } }
        public long StartTime { get { return startTime; } set { this.startTime = value; } }
        public long EndTime { get { return endTime; } set { endTime = value; } }
        public bool IsOndemand { get { return isOndemand; } set { this.isOndemand = value; } }
        public bool TrialRun;
        public CollectionParams CollectionParamsObj;


        protected DefaultCollector()
        {
        }

        protected DefaultCollector(Hashtable _reportConf)
        {
            this.UpdateConf(_reportConf);
        }

        public DefaultCollector Clone()
        {
            // The concrete subclass needs a public constructor that takes a single Hashtable,
            // because Activator.CreateInstance only finds public constructors here. The clone is
            // configured from objectPrototype and shares none of this instance's run state.
            return (DefaultCollector)Activator.CreateInstance(this.GetType(), this.objectPrototype);
        }

        public void AddMessage(string key, string message)
        {
        }

        #region Methods

        public virtual void PreRun()
        {
            this.Status = SAConstants.ScheduleStatus.RUNNING;
            dumpCount = 0;
            this.PacketCount = 0;

            // Removes SCH_<scheduleId>_* dump files of earlier runs before this run writes
            // anything.
            DeleteOldFiles();
            
            SetReportGenerationID();
                       
            // ReportGenerationID equals StartTime, but start_time below takes its own
            // DateTime.Now, so the two can differ by a few ticks.
            this.ReportConf["ReportGenerationID"] = ReportGenerationID;
            this.ReportConf["cs_status"] = this.Status;
            this.ReportConf["start_time"] = DateTime.Now.ToFileTime();
            // Reset so the opening packet reports an end_time of 0 rather than the previous run's
            // value.
            EndTime = 0;

            // This opening packet has an empty Report_Data, data_count 0 and RUNNING status. Its
            // Packetizer is not stored in packetizerTable, and sending it raises PacketCount from
            // 0 to 1.
            Packetizer reportData = new Packetizer(this, FapDataStore.getServerId());
            reportData.ProcessCollectedData();
        }

        public virtual void SetReportGenerationID()
        {
            
            // Local file time in 100-nanosecond ticks since 1601, which also serves as the run's
            // unique generation id.
            StartTime = System.DateTime.Now.ToFileTime();
            ReportGenerationID = StartTime;
        }



        public void PostRun()
        {
            // This local shadows the field: it totals rows (each Packetizer's dataCount), not
            // packets.
            long packetCount = 0;
            // EndTime is a UTC file time.
            EndTime = System.DateTime.Now.ToFileTimeUtc();

            if (Status == SAConstants.ScheduleStatus.SUCCESS)
            {
                this.ReportConf["lss_start_time"] = StartTime;
                this.ReportConf["end_time"] = EndTime;
                this.ReportConf["lss_generation_id"] = ReportGenerationID;
            }
            TrialRun = false;
            if (this.packetizerTable.Count > 0)
            {
                foreach (KeyValuePair<long, Packetizer> entry in this.packetizerTable)
                {                     
                    entry.Value.ProcessCollectedData();
                    if (IsOndemand)
                    {
                        // The forwarder's pending-file count is added after each server's flush.
                        // For example, with two servers and counts of 3 and then 4, dumpCount
                        // becomes 7.
                        this.dumpCount = dumpCount + DataForwarder.ODInstance.getFilesToBeSentCount();
                    }
                    else
                    {
                        this.dumpCount = dumpCount + DataForwarder.Instance.getFilesToBeSentCount();
                    }
                    packetCount += entry.Value.dataCount;
                }
            }
            else
            {
                // With no rows collected, a final empty packet still carries the closing status
                // and end time.
                Packetizer reportData = new Packetizer(this, FapDataStore.getServerId());
                reportData.ProcessCollectedData();
            }
            this.ReportConf["CsCount"] = packetCount;
            if (Status == SAConstants.ScheduleStatus.SUCCESS)
            {
                this.ReportConf["lss_count"] = packetCount;
            }
            this.ReportConf["CsEndTime"] = EndTime;
            this.ReportConf["cs_status"] = this.Status;
            this.ReportConf["DumpCount"] = this.dumpCount;

            Logger.FileAnalysisAgent.InfoFormat(packetCount + " " + Status.ToString() + " " + this.dumpCount + " " + StartTime + " " + this.ReportGenerationID + " "+reportGenerationID.ToString() );
            
        }
        public virtual void ProcessCollectedData()
        {
            foreach (Packetizer packetizer in this.packetizerTable.Values)
            {
                packetizer.ProcessCollectedData();
            }
        }
        public virtual Hashtable Run(CollectionParams InputObject)
        {
                
            this.CollectionParamsObj = InputObject;
            this.PreRun();
            // The status returned by GenerateReport replaces the RUNNING set by PreRun, and
            // PostRun reads it to decide which lss_* keys to write.
            this.Status = this.GenerateReport(InputObject);
            this.PostRun();

            return ReportConf;
        }

        public virtual void Stop()
        {
            this.stopReport();
        }

        public virtual SAConstants.ScheduleStatus GenerateReport(CollectionParams InputObject)
        {
            return SAConstants.ScheduleStatus.SUCCESS;
        }

        /// <summary>
        /// Adds every value that parses as a long into outputMap under the same key and skips any
        /// other value. Example: child {size:"10", name:"a"} with output {size:5L} gives size 15,
        /// and name is ignored. Existing output values must be boxed longs or the cast throws.
        /// </summary>
        public virtual void AccumulateChildDirectoryProperties(Hashtable childResult, Hashtable outputMap)
        {
            foreach (DictionaryEntry enumProps in childResult)
            {
                long propvalue = 0;
                if (long.TryParse(enumProps.Value.ToString(), out propvalue))
                {
                    if (outputMap.ContainsKey(enumProps.Key))
                    {
                        outputMap[enumProps.Key] = (long)outputMap[enumProps.Key] + propvalue;
                    }
                    else
                    {
                        outputMap[enumProps.Key] = propvalue;
                    }
                }
            }
        }

        protected bool DeleteOldFiles()
        {
            try
            {
                // The path is resolved against the current working directory (its parent's SADump
                // folder). Errors are only logged, and the method returns true in every case.
                DirectoryInfo directory = new DirectoryInfo(Path.GetFullPath("..\\SADump"));
                FileSystemInfo[] files = directory.GetFileSystemInfos("SCH_" + SchedulerID + "_*");
                Logger.FileAnalysisAgent.InfoFormat("deleting files count : " + files.Length);
                foreach (FileSystemInfo file in files)
                {
                    Utility.FileAPI.DeleteFile(file.FullName);
                }
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("Error while deleting old scan files from dump", e);
            }
            return true;
        }

       

        protected void AddReportData(Hashtable reportData)
        {
            this.AddReportData(reportData, FapDataStore.getServerId());
        }

        protected void AddReportData(Hashtable reportData, long serverId)
        {
            if (!packetizerTable.ContainsKey(serverId))
            {

                // The Packetizer is created on the first row for that server; later rows reuse it,
                // and it may flush inside AddReportData.
                packetizerTable.Add(serverId, new Packetizer(this, serverId));
            }
            packetizerTable[serverId].AddReportData(reportData);
        }
        #endregion

        #region Configuration Methods

        public virtual void UpdateConf(Hashtable _reportConf)
        {
            try
            {
                this.IsOndemand = false;
                // COLLECTOR_ID must be a boxed long and IS_ENABLED a bool. If a key is missing or
                // has another type, the cast throws, the catch logs it, and the later steps are
                // skipped, including updating objectPrototype.
                collectorID = (long)_reportConf["COLLECTOR_ID"];
                this.isEnabled = (bool)_reportConf["IS_ENABLED"];
                if (_reportConf.ContainsKey("FSEnumerator"))
                {
                    string FSEnumTypeStr = (string)_reportConf["FSEnumerator"];
                    // The enumerator type needs a constructor taking (Hashtable, collector). If
                    // Type.GetType returns null, CreateInstance throws and the catch below handles
                    // it.
                    Type FSEnumType = Type.GetType(FSEnumTypeStr);
                    this.FSEnumerator = (IFSEnumerator)Activator.CreateInstance(FSEnumType, _reportConf, this);
                }
                Logger.FileAnalysisAgent.InfoFormat("_reportConf");
                Logger.FileAnalysisAgent.InfoFormat(Utility.JsonAPI.HashtableToJsonString(_reportConf));
                // This is a shallow copy, so later additions or removals on the caller's table do
                // not change what Clone uses.
                this.objectPrototype = new Hashtable(_reportConf);
            }
            catch (Exception e)
            {
                Console.WriteLine("reportgenerator constructor Exception : " + e);
                Logger.FileAnalysisAgent.ErrorFormat("reportgenerator constructor Exception : " + e.ToString());
            }
        }
        #endregion


        public virtual bool canBeRun(Dictionary<long, Hashtable> dictionary)
        {

            return true;
        }
    }
}
