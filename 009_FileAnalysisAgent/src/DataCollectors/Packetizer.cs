/*
 * Buffers report rows for one collector and server id and sends them as JSON packets through the
 * regular or on-demand DataForwarder. AddReportData flushes once 100 rows are buffered or once 5
 * seconds have passed since the last flush. A flush builds Meta_Data from the collector's current
 * state, waits until the forwarder accepts more packets, sends on a background task and clears the
 * buffer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Collections;
using FileAnalysisAgent.DataForwarders;

namespace FileAnalysisAgent.DataCollectors
{
    public class Packetizer
    {
        public static Dictionary<long, Packetizer> packetizerList = new Dictionary<long, Packetizer>();

        public DefaultCollector collector;

        private List<Hashtable> reportDataTable = new List<Hashtable>();

        /// <summary>
        /// Seconds since the Unix epoch (local clock) at the first row or last timed flush; -1
        /// until the first row arrives.
        /// </summary>
        double timer = -1;
        long serverID;
        /// <summary>
        /// Running total of rows over the Packetizer's lifetime; flushes do not reset it, so every
        /// packet reports the cumulative count.
        /// </summary>
        public long dataCount;
        
        public Packetizer( DefaultCollector _defaultCollector,long _serverID)
        {
            collector = _defaultCollector;
            serverID = _serverID;
        }

        public void AddReportData(Hashtable reportData)
        {
            try
            {
                if (timer == -1)
                {
                    //initialization
                    timer = (DateTime.Now.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                }

                reportDataTable.Add(reportData);
                dataCount = dataCount + 1;
                double timer2 = (DateTime.Now.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                // For example, a row arriving 6 seconds after the timer started triggers a flush
                // even with only 3 rows buffered. Time is only checked when a row arrives, so an
                // idle buffer waits for the next row or an explicit ProcessCollectedData.
                if (reportDataTable.Count >= 100 || (timer2 - timer) >= 5)
                {
                    timer = timer2;
                    ProcessCollectedData();
                }
            }
            catch (System.Exception e)
            {
                // Exceptions, including any raised during a flush, are only written to the console
                // and do not reach the caller.
                Console.WriteLine("Exception in AddReportData : {0}", e);
            }

        }

        public void ProcessCollectedData()
        {
            Hashtable reportDataPacket = new Hashtable();
            Hashtable reportMetaData = new Hashtable();

            reportMetaData.Add("schedule_id", collector.SchedulerID);
            reportMetaData.Add("CollectorId", collector.collectorID);
            reportMetaData.Add("ReportGenerationID", collector.ReportGenerationID);
            reportMetaData.Add("start_time", collector.StartTime);
            reportMetaData.Add("end_time", collector.EndTime);
            reportMetaData.Add("data_count", dataCount);
            reportMetaData.Add("status", collector.Status);

            // The buffer list goes in by reference, but it is serialized to a string before Clear
            // runs, so clearing does not affect the data sent.
            reportDataPacket.Add("Report_Data", reportDataTable);

            reportMetaData.Add("packet_count", collector.PacketCount);
            reportMetaData.Add("SERVER_ID", serverID);
            reportMetaData.Add("RootDirectory", collector.currentlyProcessingRootDirectory);

            
            reportMetaData.Add("CurrentCount", collector.currentCount);

            // CollectionParamsObj must already be set, as Run does before PreRun; otherwise this
            // line throws.
            reportMetaData.Add("ScanMode", collector.CollectionParamsObj.ScanMode.ToString());
            reportDataPacket.Add("Meta_Data", reportMetaData);

            string packetString = Utility.JsonAPI.HashtableToJsonString(reportDataPacket);

            DataForwarder dataForwarderScope = collector.IsOndemand ? DataForwarder.ODInstance : DataForwarder.Instance;
            // Polls every 500 ms and blocks the calling collector thread until the forwarder has
            // room.
            while (!(dataForwarderScope.allowMorePackets()))
            {               
                System.Threading.Thread.Sleep(500);
            }

            // Incremented after packet_count was recorded, so the first packet after PreRun
            // carries 0.
            collector.PacketCount++;

            // Only the serialized string and this Packetizer go to the task, so the forwarder's
            // work does not depend on the buffer cleared below.
            Task.Factory.StartNew(() =>
            {

                if (collector.IsOndemand)
                {
                    DataForwarder.ODInstance.SendProcessedData(packetString,this);
                }
                else
                {
                    DataForwarder.Instance.SendProcessedData(packetString, this);
                }
            });

            reportDataTable.Clear();

        }
    }
}
