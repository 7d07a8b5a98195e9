/*
 * Writes plain-text log lines and whole-message dump files under the common application data
 * folder. Each LogHelper call makes a new CustomLog, so file indexes and locks are kept in static
 * fields. That lets them hold across calls and threads within one process.
 */
namespace ContextHandler.Log
{
    using System;
    using System.IO;
    public enum LogTarget { Log, Dump }

    public abstract class LogBase
    {
        /// <summary>
        /// Start at 0 on each run. Log only moves the index forward within the process, and Dump
        /// shares it.
        /// </summary>
        public static Int32 logInd = 0;
        public static Int32 dumpInd = 0;
        protected static readonly Object LoglockObj = new Object();
        protected static readonly Object DumplockObj = new Object();
        public abstract void Log(string message);
        public abstract void Dump(string message);
    }
    class CustomLog : LogBase
    {
        public override void Log(string message)
        {

            if (!(System.IO.Directory.Exists(ContextUtil.LogPath)))
            {
                System.IO.Directory.CreateDirectory(ContextUtil.LogPath);
            }
            lock (LoglockObj)
            {
                // One log file per day. The index goes up past every file of the day that passes
                // 10 MB (10485760 bytes).
                string filePath = ContextUtil.LogPath + "\\ContextHandlerLog_" + DateTime.Now.ToString("dd_MM_yyyy") + ".";
                // For example, if the .0 file of the day exceeds the limit, the index rises to 1
                // and stays there for later calls.
                while (File.Exists(filePath + logInd + ".txt") && new FileInfo(filePath + logInd + ".txt").Length > 10485760)
                {
                    logInd++;
                }
                filePath = filePath + logInd + ".txt";
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(filePath, true))
                {
                    var CurrTime = DateTime.Now;
                    // Each entry is "[MMM dd yyyy,hh:mm:ss] : message|" on its own line, appended
                    // to the file.
                    file.WriteLine("[" + CurrTime.ToString("MMM dd yyyy,hh:mm:ss") + "] : " + message + "|");
                    file.Close();
                }
            }
        }

        public override void Dump(string message)
        {
            if (!(System.IO.Directory.Exists(ContextUtil.DumpPath)))
            {
                System.IO.Directory.CreateDirectory(ContextUtil.DumpPath);
            }

            lock (LoglockObj)
            {
                // Named by timestamp down to milliseconds plus the shared index, so each call
                // usually gets its own file.
                string filePath = ContextUtil.DumpPath + "\\ContextHandlerDump_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_FFF") + ".";
                if (File.Exists(filePath) && new FileInfo(filePath).Length > 10485760)
                {
                    logInd++;
                }
                filePath = filePath + logInd + ".txt";
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(filePath, true))
                {
                    file.WriteLine(message);
                    file.Close();
                }
            }
        }
    }
    public static class LogHelper
    {
        /// <summary>
        /// A target other than Log or Dump writes nothing.
        /// </summary>
        public static void Log(LogTarget target, string message)
        {
            switch (target)
            {
                case LogTarget.Log: new CustomLog().Log(message); break;
                case LogTarget.Dump: new CustomLog().Dump(message); break;
            }
        }
    }
}
