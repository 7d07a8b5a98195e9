/*
 * Scheduled task that deletes old log files. A file is deleted only when the run falls between
 * 00:00 and 00:30 local time and the file was last accessed 15 or more days earlier. Files that
 * cannot be deleted are logged and skipped.
 */
using System;
using System.IO;

using Scheduler;
using JalrenorMaster.Log;
using JalrenorMaster.Communication;
using Utility.Ipc;


using Utility;

namespace JalrenorMaster.Schedules
{
    public class TruncateOldLogFilesTaskCb : ScheduleTaskCallback
	{
        private ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            Logger.JalrenorMaster.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);

            // Example: a run at 00:20 on the 20th deletes files last accessed at or before 00:20
            // on the 5th.
            DateTime date = DateTime.Now.AddDays(-15);
            // Only runs that start in the first half hour after midnight do any work; every other
            // run only logs.
            if (DateTime.Now.Hour == 0 && DateTime.Now.Minute <= 30)
            {
                // The relative path is resolved against the current working directory.
                // EnumerateFiles lists only top-level files and throws if the directory is
                // missing.
                DirectoryInfo dir = new DirectoryInfo(@"..\logs");

                foreach (FileInfo file in dir.EnumerateFiles())
                {
                    // Compares last access time, not last write time; a result of zero or less
                    // means at or before the cutoff.
                    if (file.LastAccessTime.CompareTo(date) <= 0)
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception exception)
                        {
                            // A file that cannot be deleted, for example because it is in use, is
                            // logged and the loop moves to the next file.
                            Logger.JalrenorMaster.ErrorFormat(file.FullName + " " + exception.Message);
                            continue;
                        }
                    }
                }
            }
        }
    }
}
