/*
 * Sends session reports to the server through Messenger.Out, and stores any report that can't be
 * sent as a file in a dump folder so a later call can send it. Each instance handles either user
 * or USB session reports, and the constructor used sets its file prefix and message type. Both
 * kinds share one folder and one static pending-file counter. SendProcessedData first resends
 * stored files of its own prefix, oldest first, and deletes each one the send accepts. It then
 * sends the new data, and falls back to DumpEvent when the reply is null or the channel is down.
 */
using Agent.Communication;
using Agent.Log;
using Constants;
using System;
using Agent.StartUp;
using System.IO;
using Utility;

namespace Agent.Reports
{
    class DataProcessor
    {
        /// <summary>
        /// Lock object for DumpEvent. It is static, so user and USB instances serialise their file
        /// writes and their use of the dump index against each other.
        /// </summary>
        private static volatile Object syncDataDumpFileRW = new Object();
        /// <summary>
        /// Static and shared by the user and USB processors, so it counts stored files of both
        /// prefixes. Each processor adds the files an earlier run left, it is raised in DumpEvent
        /// and lowered after each file is sent.
        /// </summary>
        public static long sessionFilesTobeSentCounter = 0;
        /// <summary>
        /// Counts dumps made in this process run. It is static, so both prefixes draw from one
        /// sequence and no two dumps of this run get the same suffix.
        /// </summary>
        private static long dumpFileIndex = 0;
        string SchedulerDirPath;
        string FilePrefix;
        Constants.AgentToServerMsgType messenger;

        /// <summary>
        /// Every instance must come from one of the two typed constructors, which set the folder,
        /// prefix and message type. Their argument only selects the overload; its value is not
        /// read.
        /// </summary>
        private DataProcessor() { }
        public DataProcessor(NotifyUserSessionEvents obj)
        {
            SchedulerDirPath = "..\\SessionReportDump\\";
            FilePrefix = "USER_SESSION";
            messenger = AgentToServerMsgType.USER_SESSIONS;

            if (!Directory.Exists(this.SchedulerDirPath))
            {
                Directory.CreateDirectory(this.SchedulerDirPath);
            }
            // Adds the files of this prefix that an earlier run left, so the counter includes them
            // before the first send.
            sessionFilesTobeSentCounter += Directory.GetFiles(this.SchedulerDirPath, FilePrefix + "*").Length;
        }
        public DataProcessor(NotifyUSBEvents obj)
        {
            SchedulerDirPath = "..\\SessionReportDump\\";
            FilePrefix = "USB_SESSION";
            messenger = AgentToServerMsgType.USB_SESSIONS;
            if (!Directory.Exists(this.SchedulerDirPath))
            {
                Directory.CreateDirectory(this.SchedulerDirPath);
            }
            sessionFilesTobeSentCounter += Directory.GetFiles(this.SchedulerDirPath, FilePrefix + "*").Length;
        }

        public void SendProcessedData(String dataToBeSent)
        {
          
            try
            {
                // The counter is only a gate. When it is above zero, the folder is listed and
                // every file of this prefix is tried, whatever the count is.
                if (Messenger.Out.IsChannelAlive && sessionFilesTobeSentCounter > 0)
                {
                    DirectoryInfo dir = new DirectoryInfo("..\\SessionReportDump");
                    FileSystemInfo[] info = dir.GetFileSystemInfos(FilePrefix + "*");
                    // Orders the stored reports by creation time so the oldest is sent first.
                    Array.Sort(info, (FileSystemInfo a, FileSystemInfo b) =>
                    {
                        return a.CreationTime.CompareTo(b.CreationTime);
                    }
                    );
                    Logger.Event.InfoFormat("# dataprocessor LOADING {0} SessionReportsDump Files...", info.Length);
                    foreach (FileSystemInfo f in info)
                    {
                        // Each file has its own try, so one file that fails to read or send
                        // doesn't stop the rest.
                        try
                        {
                            string sendResult = Messenger.Out.SendMessage(messenger, FileAPI.GetFileAsString(f.FullName));
                            // A non-null reply counts as delivered. Only then is the file deleted
                            // and the counter lowered, so a file that fails stays for the next
                            // call.
                            if (sendResult != null)
                            {
                                FileAPI.DeleteFile(f.FullName);
                                sessionFilesTobeSentCounter--;
                            }
                            Logger.Event.InfoFormat("## dataprocessor ADDING SessionReportsDump File :: '{0}'", f.FullName);
                        }
                        catch (Exception e)
                        {
                            Logger.Event.ErrorFormat(" dataprocessor EXCEPTION :: EventProcessor.LoadEventsFromFile :: {0}", e);
                        }
                    }
                }

                // New data goes out only after the backlog has been tried. A null reply means it
                // wasn't sent, and the data is written to a new dump file.
                if (dataToBeSent != null && Messenger.Out.IsChannelAlive)
                {
                    if ((Messenger.Out.SendMessage(messenger, dataToBeSent) == null))
                    {
                        Logger.Event.InfoFormat("DataProcessor : EXCEPTION :: Event data can't be sent to FapServer, dumping to file...at location {0}", this.SchedulerDirPath);
                        DumpEvent(dataToBeSent);
                    }
                }
                else if (!Messenger.Out.IsChannelAlive)
                {
                    Logger.Event.InfoFormat("DataProcessor : EXCEPTION :: Event data can't be sent to FapServer, dumping to file... at location {0}", this.SchedulerDirPath);
                    DumpEvent(dataToBeSent);
                }
            }
            catch (Exception exp)
            {
                Logger.Msgr.InfoFormat("Exception in DataProcessor.SendProcessedData : " + exp);
            }
        }

        /// <summary>
        /// Writes one report to its own file in the dump folder. The shared counter is raised only
        /// when the write succeeds, so it counts only files that exist.
        /// </summary>
        public void DumpEvent(string eventJsonStr)
        {
            lock (syncDataDumpFileRW)
            {
                // The seconds and this run's dump index name the file, so dumps in the same second
                // keep their own files. For example 1700000000 seconds and index 2 give
                // "USER_SESSION1700000000_2.txt".
                string fileName = this.SchedulerDirPath + FilePrefix + (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + "_" + dumpFileIndex++ + ".txt";
                if (FileAPI.CreateOrOverwriteFile(fileName, eventJsonStr))
                {
                    Console.WriteLine("Schedule Data at '{0}'", fileName);
                    sessionFilesTobeSentCounter++;
                }
                else
                {
                    Console.WriteLine("EXCEPTION :: Failed to dump file '{0}'", fileName);
                }
            }
        }
    }
}
