using System;
using System.Collections.Generic;
using System.IO;

namespace qualavex.agent.net.service.logging
{
    /// <summary>
    /// Monthly log files in the Logs folder beside the service, one line per event in the form
    /// "dd/MM/yy H:mm:ss |type|level|line", which the client's log viewer reads back through GetLog.
    /// </summary>
    public static class EventLoggingClass
    {
        private static readonly object logLock = new object();

        public static string logDirectory
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"); }
        }

        public static void LogMsg(string logLine, string logLevel, string type)
        {
            // Lines end in "\r\n" on every platform: the client splits the log text on '\r'.
            string line = DateTime.Now.ToString("dd/MM/yy H:mm:ss") + " |" + type + "|" + logLevel + "|" + logLine + "\r\n";
            string fileName = "Log_" + DateTime.Now.ToString("yyMM") + ".Log";
            lock (logLock)
            {
                try
                {
                    Directory.CreateDirectory(logDirectory);
                    File.AppendAllText(Path.Combine(logDirectory, fileName), line);
                }
                catch
                {
                    // If the service folder cannot be written, the same line goes to a folder
                    // under the temp path; a failure here propagates to the caller.
                    string tempDirectory = Path.Combine(Path.GetTempPath(), "Contoso Lab Logs");
                    Directory.CreateDirectory(tempDirectory);
                    File.AppendAllText(Path.Combine(tempDirectory, fileName), line);
                }
            }
        }

        /// <summary>
        /// The whole text of one log; "Can't read log ..." when the name is not a log of the Logs
        /// folder or the file cannot be read.
        /// </summary>
        public static string readLog(string logName)
        {
            try
            {
                lock (logLock)
                {
                    return File.ReadAllText(logPath(logName));
                }
            }
            catch (Exception e)
            {
                return "Can't read log " + logName + ": " + e.Message;
            }
        }

        public static List<string> getListOfLogs()
        {
            List<string> logs = new List<string>();
            if (Directory.Exists(logDirectory))
            {
                foreach (string file in Directory.GetFiles(logDirectory, "*.Log"))
                {
                    logs.Add(Path.GetFileName(file));
                }
                logs.Sort();
            }
            return logs;
        }

        public static bool deleteLog(string logName)
        {
            try
            {
                lock (logLock)
                {
                    File.Delete(logPath(logName));
                }
                return true;
            }
            catch (Exception e)
            {
                LogMsg("Can't delete log " + logName + ": " + e.Message, "E", "S");
                return false;
            }
        }

        /// <summary>
        /// The path of a log in the Logs folder; a name holding a folder part, in either separator, is refused.
        /// </summary>
        private static string logPath(string logName)
        {
            if (string.IsNullOrEmpty(logName) || logName.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0 || logName == "..")
            {
                throw new ArgumentException("Not a log name: " + logName);
            }
            return Path.Combine(logDirectory, logName);
        }
    }
}
