/*
 * Buffers batches of classification events on disk as numbered dump files and hands them back one
 * at a time through `GetEvents`. The static constructor runs first. It creates the local dump
 * folder, or, if the folder exists, reloads leftover dump files from three locations in creation
 * order. It then sets the file counter past the highest number seen. `DumpEvent` writes a JSON
 * batch to the next numbered file while the total size stays under 2 GB. `GetEvents` works only
 * while the outgoing channel is alive. It dequeues one file, reads it, deletes it and pushes its
 * events back through `FileClassification`'s write queue; when nothing is queued it returns that
 * queue's serialized contents. `syncFilesToBeSent` guards the path queue, and
 * `syncEventDumpFileRW` guards file creation, deletion and the size total.
 */
using BravaTix.Common;
using BravaTix.EventValidation;
using BravaTix.Log;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using Utility.Helpers;

namespace BravaTix.AddinMonitor
{
    class AddinEventProcessor
    {
        /// <summary>
        /// FIFO of dump file paths waiting to be sent: reloaded files first, oldest first, then
        /// files written by `DumpEvent`.
        /// </summary>
        private static Queue<string> filesTobeSent = new Queue<string>();
        private static object syncEventDumpFileRW = new object();
        /// <summary>
        /// Number used in the next dump file name, kept one past the highest suffix loaded or
        /// written.
        /// </summary>
        public static long filesTobeSentCounter = 0;
        private readonly static object syncFilesToBeSent = new object();

        /// <summary>
        /// Running byte total of queued dump files: raised when a file is loaded or written,
        /// lowered when `GetEvents` deletes one.
        /// </summary>
        static long eventDumpSize = 0;
        /// <summary>
        /// 2 * 1024 * 1024 stays an int (2,097,152), and multiplying by 1024L widens it to long,
        /// giving 2,147,483,648 without int overflow.
        /// </summary>
        static long eventDumpSizeThreshold = 2 * 1024 * 1024 * 1024L; // 2 GB
        /// <summary>
        /// Any exception here is logged, not rethrown, so the type still initializes. The relative
        /// `..\AddInDump\` path is resolved against the process's current directory.
        /// </summary>
        static AddinEventProcessor()
        {
            try
            {
                if (!System.IO.Directory.Exists(@"..\AddInDump\"))
                {
                    System.IO.Directory.CreateDirectory(@"..\AddInDump\");
                }
                else
                {
                    LoadAddInDump();
                }
            }
            catch (Exception eX)
            {
                Logger.Endpoint.ErrorFormat("AddinEventProcessor exception: {0}", eX);
            }
        }

        /// <summary>
        /// Its only work is a log line, but calling it forces the static constructor to run, which
        /// creates or reloads the dump files.
        /// </summary>
        public static void Initialize()
        {
            Logger.Endpoint.ErrorFormat("AddinEventProcessor Initialized");
        }

        /// <summary>
        /// The three calls run one after another, each raising `filesTobeSentCounter` as needed and
        /// appending to the same queue.
        /// </summary>
        public static void LoadAddInDump()
        {
            getDumpFiles(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ManageEngine\DataSecurityPlus\Dump", "OutlookDump_*");
            getDumpFiles(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ManageEngine\DataSecurityPlus\Dump", "ContextHandlerDump_*");
            getDumpFiles(@"..\AddInDump\", "AddinDump_*");
        }

        private static void getDumpFiles(string location, string searchPattern)
        {
            try
            {
                FileData[] FilesList;
                lock (syncEventDumpFileRW)
                {
                    // Only the top folder is searched, and the listing is taken under the
                    // dump-file lock so it cannot overlap a write or delete.
                    FilesList = FastDirectoryEnumerator.GetFiles(location, searchPattern, System.IO.SearchOption.TopDirectoryOnly);
                }

                // Sorting by creation time makes the queue replay the oldest batch first.
                Array.Sort(FilesList, delegate (FileData a, FileData b) {  return a.CreationTime.CompareTo(b.CreationTime);  });

                Logger.Endpoint.InfoFormat("# LOADING {0} {1} Files...", FilesList.Length, searchPattern);

                foreach (FileData fileData in FilesList)
                {
                    try
                    {
                        // The number sits between the last underscore and the last dot: for
                        // "AddinDump_42.txt", start 10 and end 12 give "42". A name without a
                        // numeric part throws here, and that file is skipped, so it is neither
                        // queued nor counted in the size.
                        int nameStartIndex = fileData.Name.LastIndexOf("_") + 1;
                        int nameEndIndex = fileData.Name.LastIndexOf(".");
                        long fileCounter = Convert.ToInt64(fileData.Name.Substring(nameStartIndex, nameEndIndex - nameStartIndex));

                        // The counter keeps the maximum suffix seen, so a new dump file never
                        // reuses a loaded file's number.
                        if (filesTobeSentCounter < fileCounter)
                        {
                            filesTobeSentCounter = fileCounter;
                        }
                        eventDumpSize += fileData.Size;
                        AddFileToQueue(fileData.Path);

                        Logger.Endpoint.InfoFormat("## ADDING {0} File :: '{1}'", searchPattern, fileData.Path);
                    }
                    catch (Exception eXe)
                    {
                        Logger.Endpoint.ErrorFormat("EXCEPTION :: AddInDump.LoadEventsFromFile :: {0}", eXe);
                    }
                }
                // Runs once per call, even when no files were found, so after loading a highest
                // suffix of 42 the next file written is numbered 43 or more.
                filesTobeSentCounter++;
            }
            catch (Exception excp)
            {
                Logger.Endpoint.ErrorFormat("Error getting dump files in location: {0}, searchPattern: {1}, {2}", location, searchPattern, excp);
            }
        }

        public static void DumpEvent(string eventJsonStr)
        {
            try
            {
                // The size check happens before the lock; once the total reaches the threshold,
                // the batch is logged and dropped, not written.
                if (eventDumpSize < eventDumpSizeThreshold)
                {
                    lock (syncEventDumpFileRW)
                    {
                        // The name is built and the counter advanced inside the same lock, so two
                        // concurrent dumps cannot share a file number.
                        string eventDumpFile = @"..\AddInDump\AddinDump_" + filesTobeSentCounter + ".txt";
                        bool isCreated = Utility.FileAPI.CreateOrOverwriteFile(eventDumpFile, eventJsonStr);

                        if (isCreated)
                        {
                            AddFileToQueue(eventDumpFile);
                            // Size is read back from disk after the write, so the total matches
                            // the real file length.
                            long fileSize = new System.IO.FileInfo(eventDumpFile).Length;
                            eventDumpSize += fileSize;
                            filesTobeSentCounter++;
                            Logger.Endpoint.InfoFormat("## DUMPING EventData into file '{0}' of size {1}", eventDumpFile, fileSize);
                        }
                        else
                        {
                            Logger.Endpoint.ErrorFormat("EXCEPTION :: Failed to dump file '{0}'", eventDumpFile);
                        }
                    }
                }
                else
                {
                    Logger.Endpoint.ErrorFormat("eventDumpSize {0} is greater than {1}", eventDumpSize, eventDumpSizeThreshold);
                }
            }
            catch (Exception excp)
            {
                Logger.Endpoint.ErrorFormat("EXCEPTION :: DumpEvent(eventJsonStr) '{0}'", excp);
            }

        }

        private static void AddFileToQueue(string fileName)
        {
            lock (syncFilesToBeSent)
            {
                filesTobeSent.Enqueue(fileName);
            }
        }

        public static string GetEvents()
        {
            bool isFileDequeued = false;
            string dumpFile = null;
            string eventsJson = null;

            try
            {
                // If the channel is down, nothing is dequeued and null is returned.
                if (Communication.Messenger.Out.IsChannelAlive)
                {
                    //first process Addin Dump Files
                    lock (syncFilesToBeSent)
                    {
                        // Only the dequeue is held under the queue lock; reading the file happens
                        // after it is released.
                        if (filesTobeSent.Count > 0)
                        {
                            dumpFile = filesTobeSent.Dequeue();
                            isFileDequeued = true;
                        }
                    }
                    if (isFileDequeued && dumpFile != null)
                    {
                        // Contents are read first. The size is then subtracted and the file
                        // deleted under the dump lock, so a concurrent dump sees a consistent
                        // total.
                        eventsJson = Utility.FileAPI.GetFileAsString(dumpFile);
                        lock (syncEventDumpFileRW)
                        {
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(dumpFile);
                            eventDumpSize -= fileInfo.Length;
                            Utility.FileAPI.DeleteFile(dumpFile);
                        }
						
						try
                        {
                            bool isFileClassification = false;
                            // The file must hold a JSON array of objects. If parsing or requeueing
                            // throws, the catch leaves `eventsJson` as the raw file text, and that
                            // text is returned.
                            JArray FileClassificationEvents = JArray.Parse(eventsJson);
                            foreach (JObject classificationEvent in FileClassificationEvents)
                            {
                                
                                // The loop stops at the first event whose `AppName` is exactly
                                // "outlook"; that event and any after it are not requeued.
                                if (classificationEvent.GetValue("AppName") != null && ((string)classificationEvent.GetValue("AppName")).Equals("outlook"))
                                {
                                    isFileClassification = true;
                                    break;
                                }
                                
                                if (!isFileClassification)
                                {
                                    // `JObject.Add` throws if the property already exists, which
                                    // ends the loop through the catch below.
                                    classificationEvent.Add("ProfileType", "Classification");
                                    classificationEvent.Add("IS_ENDPOINT", true);
                                    classificationEvent.Add("IS_DATA", true);
                                }
                                    
                                // Requeueing can itself trigger a flush: when the write queue
                                // reaches 20 entries, they are written to a new dump file.
                                FileClassification.Instance.AddToFileWriteQueue(Utility.JsonAPI.JsonToHashtable(classificationEvent.ToString()));

                            }
							// After a successful requeue the call returns null; these events leave
							// later, through the write queue.
							eventsJson = null;
                        }
                        catch (Exception e)
                        {
                            Logger.Endpoint.ErrorFormat("AddinEventProcessor.GetEvents AddToFileWriteQueue:: {0}", e);
                        }
                    }
                    else
                    {
                        // With no dump file pending, whatever is in the in-memory write queue is
                        // serialized and returned, or null if it is empty.
                        eventsJson = FileClassification.Instance.EmptyTheQueue();
                    }
                }
                else {
                    Logger.Endpoint.ErrorFormat("AddinEventProcessor.GetEvents :: Messenger.Out is not alive!!");
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the exception message.
                Logger.Endpoint.ErrorFormat(ex.StackTrace);
            }
            return eventsJson;
        }
    }
}
