/*
 * Writes log lines in two ways. One LogMsg overload forwards a line to the server over the shared
 * client and adds it to the recent-events list. The other appends a timestamped line to a monthly
 * file under the application folder, falling back to the temp folder. logViewer splits a clicked
 * list entry into a date part and a details part, then shows them in a modal dialog or a flyout,
 * depending on App.Metro.
 */
using qualavex.agent.net.Communication.Scs.Communication.Messages;
using qualavex.agent.net.config;
using qualavex.agent.net.helper;
using qualavex.agent.net.messaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;

namespace qualavex.agent.net.logging
{
    public static class EventLoggingClass
    {
        /// <summary>
        /// Does nothing while ConfigClass.serverStatus is false, so a line logged with no
        /// connection is lost rather than queued. The line goes out as a "LogMsg" packet with
        /// logDetails and logLevel keys.
        /// </summary>
        public static void LogMsg(string logLine, string logLevel)
        {
            if (ConfigClass.serverStatus)
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                data.Add("logDetails", logLine);
                data.Add("logLevel", logLevel);
                ConfigClass.client.sendMessage("LogMsg", data);
                // Called on the caller's own thread, unlike
                // DispatchInvokeHelper.setRecentEventList, which queues the same call on the
                // dispatcher.
                MessageListener.Instance.ReceiveRecentEventList(logLine);
            }
        }

        public static void logViewer(MouseButtonEventArgs s)
        {
            // The cast sits outside the try, so an event whose Source is not a ListBox throws
            // InvalidCastException to the caller.
            ListBox parent = (ListBox)s.Source;
            if (!parent.HasItems)
                return;

            try
            {
                // With no selection, SelectedValue is null and this throws inside the try, which
                // ignores the click silently.
                string selectedEntry = parent.SelectedValue.ToString();

                // The first three space-separated words are taken as the date and the rest as
                // details; an entry with fewer than three words throws IndexOutOfRangeException
                // and is ignored like the null case.
                string[] words = selectedEntry.Split(' ');
                string date = words[0] + " " + words[1] + " " + words[2];
                date = date.TrimStart(' ');
                // Replace removes every occurrence of the date text, not only the leading one.
                string details = selectedEntry.Replace(date, "");
                details = details.TrimStart(' ');

                if (!App.Metro)
                {
                    ViewLogDetails detailsWindow = (ViewLogDetails)WindowsHelper.LogDetailsWindow;
                    detailsWindow.txtDetails.Text = details;
                    detailsWindow.lblDate.Content = "Date: " + date;
                    detailsWindow.Owner = WindowsHelper.statusWindow;
                    detailsWindow.ShowDialog();
                }
                else
                {
                    WindowsHelper.win8.lblLogDate.Content = date;
                    WindowsHelper.win8.txtLogDetails.Text = details;

                    // Toggles the third flyout, so clicking an entry while it is open closes it.
                    WindowsHelper.win8.Flyouts[2].IsOpen = !WindowsHelper.win8.Flyouts[2].IsOpen;
                }
            }
            catch { }
        }

        // One call at a time, so two threads do not open the monthly file together.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void LogMsg(string logLine, string logLevel, string type)
        {
            try
            {
                System.IO.StreamWriter sw = null;
                string logDir = AppDomain.CurrentDomain.BaseDirectory;
                // The Logs folder is created on first use. The file name carries a two-digit year
                // and month, so a new file starts each month and later calls in that month append
                // to it.
                if (!Directory.Exists(logDir + @"\Logs\"))
                {
                    Directory.CreateDirectory(logDir + @"\Logs\");
                    logDir = logDir + @"\Logs\";
                }
                else
                {
                    logDir = logDir + @"\Logs\";
                }
                sw = new StreamWriter(logDir + "Log_" + DateTime.Now.ToString("yyMM") + ".Log", true);
                // Each line is the time, a space, then type, level and text separated by pipes.
                sw.WriteLine(DateTime.Now.ToString("dd/MM/yy H:mm:ss") + " |" + type + "|" + logLevel + "|" + logLine);
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
            catch
            {
                // Any failure above, such as an unwritable application folder, retries the same
                // write under the user's temp folder; an exception raised here is not caught and
                // reaches the caller.
                System.IO.StreamWriter sw = null;
                String tempLogDir = System.IO.Path.GetTempPath();
                if (!Directory.Exists(tempLogDir + @"\Contoso Lab Logs\"))
                {
                    Directory.CreateDirectory(tempLogDir + @"\Contoso Lab Logs\");
                    tempLogDir = tempLogDir + @"\Contoso Lab Logs\";
                }
                else
                {
                    tempLogDir = tempLogDir + @"\Contoso Lab Logs\";
                }
                sw = new StreamWriter(tempLogDir + "Log_" + DateTime.Now.ToString("yyMM") + ".Log", true);
                sw.WriteLine(DateTime.Now.ToString("dd/MM/yy H:mm:ss") + " |" + type + "|" + logLevel + "|" + logLine);
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
        }
    }
}
