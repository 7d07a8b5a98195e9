/*
 * Stores classification batches on disk and feeds them to the worker threads. Batches spilled from
 * the listener's in-memory queue are written as ClassifyEventDump_N.txt under
 * ..\ClassificationDump\. Their paths are queued in filesTobeSent, and their sizes are added to a
 * running total capped at 2 GiB. At start-up, files left from earlier runs are reloaded oldest
 * first, and the counter is moved past the highest N. GetEvents serves one dump file at a time and
 * deletes it once read, falling back to the in-memory queue when none is pending. ExecuteOnDll
 * picks one of two classifier assemblies by file extension and calls a named method on it through
 * reflection.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Agent.ProcessMonitor;
using Agent.Log;

using Utility;

using Utility.Helpers;
using Agent.StartUp;
using Newtonsoft.Json;
using System.Reflection;
using Newtonsoft.Json.Linq;
using FileType = Constants.AddinConstants.FileType;


namespace Agent.DataClassifier
{
    class ClassifyEventProcessor
    {
        /// <summary>
        /// Held around writing a dump file in DumpEvent and around measuring and deleting one in
        /// GetEvents.
        /// </summary>
        public static object syncEventDumpFileRW = new object();
        
        /// <summary>
        /// Paths of dump files waiting to be read, in the order they were queued. Guarded by
        /// syncFilesToBeSent.
        /// </summary>
        private static Queue<string> filesTobeSent = new Queue<string>();
        
        private static readonly object syncFilesToBeSent = new object();
        
        /// <summary>
        /// Number of worker threads that ClassifyEventExecutor starts.
        /// </summary>
        internal const int maxParallelTasks = 5;

        /// <summary>
        /// The suffix N for the next dump file name. It advances only after a successful write, and
        /// LoadClassificationDump sets it past existing files.
        /// </summary>
        private static long classificationFileCounter = 0;

        /// <summary>
        /// Bytes currently held in dump files. It rises on each write or reload and falls when
        /// GetEvents deletes a file.
        /// </summary>
        private static long classificationEventDumpSize = 0;
        
        private static long classificationEventDumpSizeThreshold = 2147483648; //2048MB == 2147483648

        private static readonly object syncClassificationEventDumpFileRW = new object();

        static ClassifyEventProcessor()
        {
            try
            {
                // The relative path resolves against the process working directory. A newly
                // created directory has no files to reload, so LoadClassificationDump runs only
                // when the directory already exists.
                if (!Directory.Exists("..\\ClassificationDump\\"))
                {
                    Directory.CreateDirectory("..\\ClassificationDump\\");
                    Agent.Log.Logger.Event.ErrorFormat("{0} Directory created", "..\\ClassificationDump\\");
                }
                else
                {
                    ClassifyEventProcessor.LoadClassificationDump();
                    Agent.Log.Logger.Event.ErrorFormat("{0} Directory Loaded", "..\\ClassificationDump\\");
                }

            }
            catch (Exception ex)
            {
                Agent.Log.Logger.Event.ErrorFormat("Exception in ClassifyEventProcessor:{0}", ex);
            }
        }

        public static FileType GetFileType(string fileName)
        {
            // Only the extension is checked, and case is ignored, so Report.DOCX maps to the docx
            // type. Any other name, including one with no extension, falls to the binary format.
            string strExtension = Path.GetExtension(fileName).ToLower();

            if (strExtension.Equals(".docx"))
                return FileType.InADocxFormat;

            if (strExtension.Equals(".xlsx"))
                return FileType.InAXlsxFormat;

            if (strExtension.Equals(".pptx"))
                return FileType.InAPptxFormat;

            return FileType.NonOpenXml_BinaryFormat;
        }
             
        public static JObject ExecuteOnDll(string fileName, string Methodname, JObject Properties = null)
        {
            string dllName = string.Empty;
            string type = string.Empty;
            JObject resultJson = null;
            FileType fileType = GetFileType(fileName);

            // Finds the lib folder next to the application directory. A base of C:\App\bin\ loses
            // its trailing separator (C:\App\bin), is cut at the last separator (C:\App) and
            // becomes C:\App\lib\.
            string epmRoot = AppDomain.CurrentDomain.BaseDirectory;
            if (epmRoot.EndsWith(Path.DirectorySeparatorChar.ToString()) == true)
            {
                epmRoot = epmRoot.Substring(0, epmRoot.Length - 1);
            }

            epmRoot = epmRoot.Substring(0, epmRoot.LastIndexOf(Path.DirectorySeparatorChar));
            epmRoot = epmRoot + "\\lib\\";

            // The three Open XML extensions share one assembly and class, and every other
            // extension uses the other assembly.
            if (fileType == FileType.NonOpenXml_BinaryFormat)
            {
                dllName = epmRoot + "FileClassifierDSO.dll";
                type = "FileClassifierDSO.ClassifyDSOFile";
            }
            else
            {
                dllName = epmRoot + "FileClassifierOpenXml.dll";
                type = "FileClassifierOpenXml.ClassifyOpenXmlFile";
            }
            try
            {
                // Each call loads the assembly and creates a new instance of the class. The named
                // public method must take (fileName) when Properties is null, or (fileName,
                // JObject) otherwise, and it must return a JObject.
                Type clsType = Assembly.LoadFile(dllName).GetType(type);
                object clsInstance = Activator.CreateInstance(clsType);
                MethodInfo mi = clsType.GetMethod(Methodname);

                if (Properties == null)
                {
                    resultJson = (JObject)mi.Invoke(clsInstance, new object[] { fileName });
                }
                else
                {
                    resultJson = (JObject)mi.Invoke(clsInstance, new object[] { fileName, Properties });
                }
            }
            catch (Exception exc)
            {
                // A failure to load, find or invoke is logged, and the caller gets null instead of
                // an exception.
                Agent.Log.Logger.Event.ErrorFormat("Exception in ExceuteOnDll: {0}", exc);
            }

            return resultJson;
        }
        
        public static void Initialize()
        {
            Agent.Log.Logger.Event.ErrorFormat("Starting EventProcessor");
            // Touching ClassifyEventExecutor runs its static constructor, which starts the worker
            // threads.
            ClassifyEventExecutor.Initialize();
        }
        
        private static void LoadClassificationDump()
        {
            try
            {
                //Retrieve ListOfEventFiles

                FileData[] listOfEventFiles;

                lock (syncClassificationEventDumpFileRW)
                {
                    // Only top-level files that match the dump name pattern are listed, and the
                    // listing is taken under the dump lock.
                    listOfEventFiles = FastDirectoryEnumerator.GetFiles("..\\ClassificationDump\\", "ClassifyEventDump_*", SearchOption.TopDirectoryOnly);
                }

                //Sort OldestEventFiles First
                Array.Sort(listOfEventFiles, (a, b) => (a.CreationTime).CompareTo(b.CreationTime));
  
                //LoadFiles
                foreach (FileData file in listOfEventFiles)
                {
                    try
                    {
                        // For ClassifyEventDump_7.txt, crIndex points just after the last
                        // underscore and exIndex at the dot, so the substring is 7. A suffix that
                        // is not a number throws here, and that file is skipped and never queued.
                        int crIndex = file.Name.LastIndexOf("_") + 1;
                        int exIndex = file.Name.LastIndexOf(".");

                        long fileCount = Convert.ToInt64(file.Name.Substring(crIndex, exIndex - crIndex));
                        
                        // Keeps the highest suffix seen, since the files are ordered by creation
                        // time rather than by number.
                        if (classificationFileCounter < fileCount)
                        {
                            classificationFileCounter = fileCount;
                        }
                        
                        // Reloaded files count toward the size cap just like newly dumped ones.
                        classificationEventDumpSize += file.Size;
                        AddFileToQueue(file.Path);
                        Logger.Event.InfoFormat("## ADDING ClassificationEventDump File :: '{0}'", file.Path);
                    }

                    catch (Exception exc)
                    {
                        Logger.Event.ErrorFormat("EXCEPTION :: ClassifyEventProcessor.LoadClassificationDump :: {0}", exc);
                    }
                }
                // Moves the counter one past the highest suffix so new dumps don't overwrite
                // reloaded files. With files 3 and 9 the next dump is ClassifyEventDump_10.txt,
                // and with no files it is ClassifyEventDump_1.txt.
                classificationFileCounter++;
                Logger.Event.InfoFormat("# LOADING {0} ClassificationEventDump Files of size {1}...", listOfEventFiles.Length, classificationEventDumpSize);
            }
            catch (Exception exc)
            {
                Logger.Event.ErrorFormat("EXCEPTION :: ClassifyEventProcessor.LoadClassificationDump :: {0}", exc);
            }
        }
        
        public static void DumpEvent(string classificationQueue)
        {
            try
            {
                // The cap is checked before writing, so the last write allowed can push the total
                // past 2 GiB. Once over the cap, the passed batch is only logged and not written.
                if (classificationEventDumpSize < classificationEventDumpSizeThreshold)
                {
                    string filePath = "..\\ClassificationDump\\" + "ClassifyEventDump_" + classificationFileCounter + ".txt";
                    
                    bool isWriteSuccessful = false;
                    lock (syncEventDumpFileRW)
                    {
                        // CreateOrOverwriteFile replaces any file with the same name. The counter
                        // keeps names distinct among the dump files this process knows about.
                        isWriteSuccessful = FileAPI.CreateOrOverwriteFile(filePath, classificationQueue);
                    }
                    
                    if (isWriteSuccessful)
                    {
                        // A failed write leaves the counter unchanged, so the next dump reuses the
                        // same name.
                        AddFileToQueue(filePath);
                        
                        long fileLength = new System.IO.FileInfo(filePath).Length;
                        classificationEventDumpSize += fileLength;
                        Logger.Event.InfoFormat("## DUMPING classification into file '{0}' of size {1}", filePath, fileLength);
                        classificationFileCounter++;
                    }
                    else
                    {
                        Logger.Event.ErrorFormat("EXCEPTION :: Failed to dump file '{0}'", filePath);
                    }
                }
                else
                {
                    Logger.Default.ErrorFormat("eventDumpSize {0} is greater than {1}", classificationEventDumpSize, classificationEventDumpSizeThreshold);
                }
            }
            catch (Exception exc)
            {
                Logger.Event.ErrorFormat("EXCEPTION :: DumpEvent(classificationQueue) '{0}'", exc);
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
            bool flagToEmptyClassificationQueue = false;            
            string eventDumpedfile = null;            
            string result = null;
            
            try
            {                
                lock (syncFilesToBeSent)
                {
                    // Dump files take priority over the in-memory queue, so batches spilled
                    // earlier are classified first.
                    if (filesTobeSent.Count > 0)
                    {
                        eventDumpedfile = filesTobeSent.Dequeue();
                        flagToEmptyClassificationQueue = true;                        
                    }
                }
                            
                if(flagToEmptyClassificationQueue == true && eventDumpedfile != null)
                {
                    string _result = File.ReadAllText(eventDumpedfile);

                    // An empty file gives null, which the executor treats as no work, but the file
                    // is still deleted below.
                    if (_result != null && !_result.Equals(""))
                    {
                        result = _result;
                    }

                    lock (syncEventDumpFileRW)
                    {
                        // The size is read before deletion so it can be taken off the running
                        // total, under the same lock that DumpEvent writes under.
                        classificationEventDumpSize -= new System.IO.FileInfo(eventDumpedfile).Length;
                        FileAPI.DeleteFile(eventDumpedfile);
                        Agent.Log.Logger.Event.ErrorFormat("Deleted: {0}", eventDumpedfile);
                    }
                }
                else
                {
                    // When no dump file is pending, the listener's current queue is drained as
                    // JSON, or null comes back if it is empty.
                    result = ClassifyEventListener.Instance.EmptyTheQueue();                   
                }
            }
            catch (Exception exc)
            {
                Logger.Event.ErrorFormat("GetEvents Exception: {0}",exc);
            }

            return result;
        }
    }
}
