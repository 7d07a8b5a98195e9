/*
 * Provides Logger.Me, a static file logger that appends timestamped INFO and ERROR lines to a
 * dated text file in a Logs folder one level above the application's base directory. It also
 * provides Logger.Red, whose methods discard their input.
 */
using System;

namespace General.Logging
{
    public class  Logger
    {
        public static  ServiceLog  Me = new ServiceLog();
        public static  DiscardLog  Red = new DiscardLog();



    }
    public class ServiceLog
    {

        private string LOG_FOLDER;
        private string LOG_FILE_PATH;


        public ServiceLog()
        {
            // The date is read once, when the logger is built, so every line from this instance
            // goes to the same file even after the day changes.
            String dispDate = DateTime.Today.ToString("_yyyy_MM_dd");

            // The Logs folder is created below if it is absent, so that later AppendText calls can
            // find it.
            LOG_FOLDER = AppDomain.CurrentDomain.BaseDirectory + "\\..\\Logs";
            LOG_FILE_PATH = LOG_FOLDER + "\\FAPAgentService" + dispDate + ".txt";

            //validations
            if (!System.IO.Directory.Exists(LOG_FOLDER)) {
                System.IO.Directory.CreateDirectory(LOG_FOLDER);
            }


        }


        public void  Error( object message)
        {
            // The file is opened, written and closed for each message, so no file handle is held
            // between calls.
            System.IO.StreamWriter logFile = System.IO.File.AppendText(LOG_FILE_PATH);
            logFile.WriteLine(System.DateTime.Now + " [ERROR] : " + message);
            CloseStream(logFile);
            

        }
        public void  Info( object message)
        {
            System.IO.StreamWriter logFile = System.IO.File.AppendText(LOG_FILE_PATH);
            logFile.WriteLine(System.DateTime.Now + " [INFO] : " + message);
            CloseStream(logFile);
        }
        public void CloseStream(System.IO.StreamWriter streamwriter) {
            streamwriter.Close();
        }
    }

    public class DiscardLog
    {
        public void  Error(object Message)
        {
        }

        public void Fatal(object Message)
        {
        }
    }


}
