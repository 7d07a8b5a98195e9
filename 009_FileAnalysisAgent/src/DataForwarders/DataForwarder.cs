/*
 * Delivers analysed-data packets to the server, holding them in memory while the channel is up and
 * in dump files while it is down. Two instances exist: one dumps to SADump for scheduled runs and
 * the other to ODDump for on-demand runs. Each instance starts its own sender thread on
 * construction. That thread sends this instance's dumped files first, then one queued packet per
 * pass, and dumps any packet whose send fails. SendFromDump is a one-shot replay of files already
 * on disk, ordered by creation time.
 */
using System;
using System.Threading;
using FileAnalysisAgent.Communication;
using Constants;
using FileAnalysisAgent.Common;
using System.Collections.Concurrent;
using FileAnalysisAgent.Log;
using System.IO;
using Utility;
using FileAnalysisAgent.DataCollectors;
using System.Management;
using System.Collections.Generic;

namespace FileAnalysisAgent.DataForwarders
{
    class DataForwarder
    {
         /// <summary>
         /// Packets waiting for the sender thread, each paired with the packetizer needed to name
         /// its dump file if sending fails.
         /// </summary>
         ConcurrentQueue<KeyValuePair<Packetizer, string>> PacketQueue = new ConcurrentQueue<KeyValuePair<Packetizer, string>>();

        /// <summary>
        /// Dump files written by this instance and not yet sent, in the order they were written.
        /// </summary>
        private ConcurrentQueue<string> FileNameQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Static, so dumping in either instance and SendFromDump never run at the same time.
        /// </summary>
        private static object syncDataDumpFileRW = new object();

        private String SchedulerDirPath;

        static private object syncRoot = new object();
        


        /// <summary>
        /// Checked once per loop pass; once set, SendData ends at the start of the next pass.
        /// </summary>
        private bool destroy;
        private static volatile DataForwarder outInstance;
        private static volatile DataForwarder odInstance;

        public static DataForwarder Instance
        {
            get
            {
                if (outInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (outInstance == null)
                            outInstance = new DataForwarder("..\\SADump");
                    }
                }
                return outInstance;
            }
        }

        public static DataForwarder ODInstance
        {
            get
            {
                if (odInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (odInstance == null)
                            odInstance = new DataForwarder("..\\ODDump");
                    }
                }
                return odInstance;
            }
        }

        /// <summary>
        /// Every construction starts a new foreground sender thread, which keeps running until
        /// Destroy is called.
        /// </summary>
        public DataForwarder(String path)
        {
            SchedulerDirPath = path + "\\";
            
            //add it to socket out
            Thread eventSenderThread = new Thread(new ThreadStart(SendData));
            eventSenderThread.Start();
        }

        /// <summary>
        /// The JSON must contain Meta_Data.packet_count, or parsing throws out of this method; a
        /// failed write is only printed, and the packet is not queued.
        /// </summary>
        public void DumpEvent(String eventJsonStr, Packetizer packetizer)
        {
            lock (syncDataDumpFileRW)
            {
                // The name is built from schedule ID, generation ID and the packet's own number
                // (its packet_count), so packets sent at once from pool threads get names of their own.
                String filename = SchedulerDirPath + "SCH_" + packetizer.collector.SchedulerID +
                          "_" + packetizer.collector.ReportGenerationID + "_" + Newtonsoft.Json.Linq.JObject.Parse(eventJsonStr)["Meta_Data"]["packet_count"] + ".txt";
                if (FileAPI.CreateOrOverwriteFile(filename, eventJsonStr))
                {
                    Console.WriteLine("Schedule Data at '{0}'", filename);
                    FileNameQueue.Enqueue(filename);
                }
                else
                {
                    Console.WriteLine("EXCEPTION :: Failed to dump file '{0}'", filename);
                }
            }
        }

        /// <summary>
        /// Counts only files dumped by this instance and not yet sent; files left on disk from
        /// earlier runs are handled by SendFromDump.
        /// </summary>
        public int getFilesToBeSentCount()
        {
            return this.FileNameQueue.Count;
        }
        /// <summary>
        /// The channel is checked when the packet arrives; a packet queued while the channel is up
        /// is dumped by SendData if the channel drops before its send succeeds.
        /// </summary>
        public void SendProcessedData(String packet, Packetizer packetizer)
        { 
            if (Messenger.Out.IsChannelAlive)
            {
                KeyValuePair<Packetizer, string> val = new KeyValuePair<Packetizer, string>(packetizer, packet);
                PacketQueue.Enqueue(val);
            }
            else
            {
                DumpEvent(packet,packetizer);
            }
        }

        /// <summary>
        /// A limit of 100 queued packets for callers to check; SendProcessedData itself does not
        /// enforce it.
        /// </summary>
        public bool allowMorePackets()
        {
            return PacketQueue.Count < 100;
        }

        /// <summary>
        /// In each pass, a down channel waits 3 s. Otherwise the pass drains files, then sends at
        /// most one queued packet, or waits 0.5 s when none is queued. Exceptions are printed and
        /// the loop carries on.
        /// </summary>
        public void SendData()
        {
            while (true)
            {
                try
                {
                    if (destroy)
                        break;

                    if (Messenger.Out.IsChannelAlive)
                    {

                        string eventToSend = null;
                        Packetizer packetizer = null;
                        // Dumped files are drained before any queued packet. A file is dequeued
                        // only after a send succeeds; a failed send ends the drain, and the same
                        // head file is tried again on the next pass.
                        while (!FileNameQueue.IsEmpty)
                        {
                            string filename;
                            FileNameQueue.TryPeek(out filename);
                            try
                            {
                                 // A file that is already gone is dropped from the queue, and the
                                 // drain moves on to the next one.
                                 eventToSend = FileAPI.GetFileAsStringUnsafe(filename);
                            }
                            catch (System.IO.FileNotFoundException)
                            {
                                FileNameQueue.TryDequeue(out filename);
                                Logger.FileAnalysisAgent.InfoFormat("Couldn't find file in dump. Filename :: '{0}'", filename);
                                continue;
                            }
                            // A null reply counts as a failed send.
                            if (Messenger.Out.SendMessage(AgentToServerMsgType.ANALYZED_DATA, eventToSend) != null)
                            {
                                FileNameQueue.TryDequeue(out filename);
                                FileAPI.DeleteFile(filename);
                            }
                            else
                            {
                                break;
                            }
                        }
                        eventToSend = null;
                        if (PacketQueue.Count > 0)
                        {
                            Logger.FileAnalysisAgent.InfoFormat("packet count :" + PacketQueue.Count);
                            KeyValuePair<Packetizer, string> val;
                            PacketQueue.TryDequeue(out val);
                            eventToSend = val.Value;
                            packetizer = val.Key;
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }

                        if (eventToSend != null)
                        {
                            Console.WriteLine("-------------->");
                            // A packet whose send failed is dumped, to be sent again from its file.
                            if (Messenger.Out.SendMessage(AgentToServerMsgType.ANALYZED_DATA, eventToSend) == null)
                            {
                                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: Event data can't be sent to FapServer, dumping to file...");
                                if (packetizer != null)
                                    DumpEvent(eventToSend, packetizer);
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(3000);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception in SendProcessedAuditData : " + ex);
                }
            }
        }

        public void Destroy()
        {
            this.destroy = true;
        }


        
        /// <summary>
        /// Sends every SCH_* file in path, oldest creation time first, and deletes each accepted
        /// file. A file whose send fails or throws stays on disk and is not queued here, so only a
        /// later call picks it up.
        /// </summary>
        public static void SendFromDump(String path)
        {
            lock (syncDataDumpFileRW)
            {
                DirectoryInfo di = new DirectoryInfo(path);
                FileSystemInfo[] dir = di.GetFileSystemInfos("SCH_*");


                Array.Sort(dir, delegate(FileSystemInfo a, FileSystemInfo b)
                                    {
                                        return a.CreationTime.CompareTo(b.CreationTime);
                                    }
                                    );

                Logger.FileAnalysisAgent.InfoFormat("# reportdataprocessor sendfromdump LOADING {0} ServerReportDump Files...", dir.Length);
                foreach (FileSystemInfo fsi in dir)
                {
                    try
                    {
                        if(Messenger.Out.SendMessage(AgentToServerMsgType.ANALYZED_DATA, FileAPI.GetFileAsString(fsi.FullName)) != null)
                        {
                            FileAPI.DeleteFile(fsi.FullName);
                        }
                        
                        Logger.FileAnalysisAgent.InfoFormat("## reportdataprocessor sendfromdump() ADDING EventDump File :: '{0}'", fsi.FullName);
                    }
                    catch (Exception ex)
                    {
                        Logger.FileAnalysisAgent.ErrorFormat("reportdataprocessor sendfromdump() EXCEPTION :: EventProcessor.LoadEventsFromFile :: {0}", ex);
                    }
                }
            }
        }

    }
}
