using System;

namespace DiagnoseFramework.DiagObjects
{
    /// <summary>
    /// Provides functions for logging module work.
    /// </summary>
    public class WorkLog
    {
        private System.IO.StreamWriter sw;

        /// <summary>
        /// Logging is off until enabled, so WorkLogEvent writes nothing by default.
        /// </summary>
        private bool workLoggingEnabled = false;

        /// <summary>
        /// Should work be logged. True appends to the file at WorkLogPath.
        /// </summary>
        public bool WorkLoggingEnabled
        {
            get { return workLoggingEnabled; }
            set { workLoggingEnabled = value; }
        }

        private string workLogPath;

        /// <summary>
        /// The path of the log file.
        /// </summary>
        public string WorkLogPath
        {
            get { return workLogPath; }
            set { workLogPath = value; }
        }

        /// <summary>
        /// Volatile plus the second null check inside the lock ensure that only one instance is
        /// ever created, even when threads race on first access.
        /// </summary>
        private static volatile WorkLog instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// Use WorkLog.Instance to control worklogging outside this library.
        /// </summary>
        public static WorkLog Instance
        {   
            get 
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new WorkLog();
                    } 
                }
                return instance; 
            }
        }

        /// <summary>
        /// Used to log data from the modules.
        /// </summary>
        /// <param name="data">String to append to the log file</param>
        public void WorkLogEvent(string data)
        {
            if(WorkLoggingEnabled)
            {
                try
                {
                    // The file is opened, written and closed on every call, so no handle stays
                    // open between events; File.AppendText creates the file if it is missing.
                    sw = System.IO.File.AppendText(WorkLogPath);
                    // Data is written without a line break, so callers must add their own
                    // separators.
                    sw.Write(data);
                    sw.Flush();
                }
                // Any failure, such as a null or invalid path or a locked file, is swallowed,
                // and that event is lost without notice.
                catch 
                {}
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
        }
    }
}
