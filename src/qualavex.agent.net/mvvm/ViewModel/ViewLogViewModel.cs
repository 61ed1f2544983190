/*
 * Backs the log viewer windows: the constructor wires each bound command to a private handler that
 * reads and updates controls on the window held by WindowsHelper. Selecting a log asks the client
 * for its text with a "GetLog" request, parses the pipe-delimited lines into a four-column
 * DataTable and passes it to ViewLogListener for display. Send and delete act on the name saved by
 * the last selection, so a selection has to happen before either does anything useful. Every
 * window access branches on App.Metro to cast to ViewLog_Win8 or ViewLog, and status messages
 * appear in lblResult for five seconds under a DispatcherTimer kept in resultTimer.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Input;
using System.IO.Pipes;
using System.ComponentModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using qualavex.agent.net;
using qualavex.agent.net.messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace qualavex.agent.net.mvvm.ViewModel
{
    public class ViewLogViewModel : ViewModelBase
    {
        public ViewLogViewModel()
        {
            #region "Commands"
            // Passing null makes windowClosing skip the cancel step, since there is no closing
            // event to cancel.
            closeWin = new RelayCommand(() => windowClosing(null));
            // Receives the window's closing event args, so the close is cancelled and both windows
            // are only hidden and can be shown again.
            closeWindow = new RelayCommand<CancelEventArgs>(s => windowClosing(s));
            clipboardCopy = new RelayCommand(() => copyToClipboard());
            selectedFile = new RelayCommand<SelectionChangedEventArgs>(s => readLogFile(s));
            sendLog = new RelayCommand(() => sendLogEvent());
            deleteLog = new RelayCommand(() => deleteLogEvent());
            #endregion
        }



        #region "Properties"
        /// <summary>
        /// Set only by readLogFile; send and delete send whatever name it holds at that moment.
        /// </summary>
        private string selectedLog { get; set; }
        /// <summary>
        /// Holds the most recent status timer so a new message can stop the old one.
        /// </summary>
        private DispatcherTimer resultTimer;
        #endregion

        #region "Actions"
        /// <summary>
        /// Checks that the list has a selection, sends the stored name with "DeleteLog", asks for a
        /// fresh list and then clears the shown log text.
        /// </summary>
        private void deleteLogEvent()
        {
            
            if(App.Metro)
            {
                var viewLogWin = (ViewLog_Win8)WindowsHelper.LogWindow;
                try
                {
                    // A null selection throws on ToString, so it lands in the catch below, which
                    // shows the same prompt.
                    if (viewLogWin.listLogs.SelectedItem.ToString() == "" || viewLogWin.listLogs.SelectedItem == null)
                    {
                        setResultStatusLabel("Please select log to delete.", false);
                        return;
                    }
                }
                catch
                {
                    setResultStatusLabel("Please select log to delete.", false);
                    return;
                }
                // Sends selectedLog rather than the list item, so it relies on the selection
                // handler having run for the current item.
                config.ConfigClass.client.sendMessage("DeleteLog", selectedLog);
                setResultStatusLabel(selectedLog + " DELETED", true);
                // Re-requests the log list so the deleted name drops out of the list.
                ViewLogListener.Instance.GetListOfLogs();
                viewLogWin.listLogs.UpdateLayout();

            }
            else
            {
                var viewLogWin = (ViewLog)WindowsHelper.LogWindow;
                try
                {
                    if (viewLogWin.listLogs.SelectedItem.ToString() == "" || viewLogWin.listLogs.SelectedItem == null)
                    {
                        setResultStatusLabel("Please select log to delete.", false);
                        return;
                    }
                }
                catch
                {
                    setResultStatusLabel("Please select log to delete.", false);
                    return;
                }
                config.ConfigClass.client.sendMessage("DeleteLog", selectedLog);
                setResultStatusLabel(selectedLog + " DELETED", true);
                ViewLogListener.Instance.GetListOfLogs();
                viewLogWin.listLogs.UpdateLayout();
            }
            
            // An empty table with no columns is handed on so the viewer no longer shows the
            // deleted log's rows.
            var dataTable = new DataTable();
            ViewLogListener.Instance.ReceiveLogText(dataTable);

        }

        /// <summary>
        /// Same selection check as delete, then sends the stored name with "SendLog" and reports
        /// success without waiting for any reply.
        /// </summary>
        private void sendLogEvent()
        {
            if (App.Metro)
            {
                var viewLogWin = (ViewLog_Win8)WindowsHelper.LogWindow;
                try
                {
                    if (viewLogWin.listLogs.SelectedItem.ToString() == "" || viewLogWin.listLogs.SelectedItem == null)
                    {
                        setResultStatusLabel("Please select log to send.", false);
                        return;
                    }
                }
                catch
                {
                    setResultStatusLabel("Please select log to send.", false);
                    return;
                }
                config.ConfigClass.client.sendMessage("SendLog", selectedLog);
                setResultStatusLabel("SENT", true);
            }
            else
            {
                var viewLogWin = (ViewLog)WindowsHelper.LogWindow;
                try
                {
                    if (viewLogWin.listLogs.SelectedItem.ToString() == "" || viewLogWin.listLogs.SelectedItem == null)
                    {
                        setResultStatusLabel("Please select log to send.", false);
                        return;
                    }
                }
                catch
                {
                    setResultStatusLabel("Please select log to send.", false);
                    return;
                }
                config.ConfigClass.client.sendMessage("SendLog", selectedLog);
                setResultStatusLabel("SENT", true);
                
            }

        }

        /// <summary>
        /// Shows content in lblResult, green when success is true and red otherwise, then hides it
        /// again after five seconds.
        /// </summary>
        private void setResultStatusLabel(string content, bool success)
        {
           if(App.Metro)
           {
               var viewLogWin = (ViewLog_Win8)WindowsHelper.LogWindow;
               viewLogWin.lblResult.Content = content;

               if (success)
               {
                   viewLogWin.lblResult.Foreground = Brushes.Green;
               }
               else
               {
                   viewLogWin.lblResult.Foreground = Brushes.Red;
               }

               viewLogWin.lblResult.Visibility = Visibility.Visible;

               // Each notice starts its own timer and stops the one before, so an earlier notice's
               // timer cannot hide a newer one before its 5 seconds are up.
               if (resultTimer != null) resultTimer.Stop();
               // Stored both locally for the handler and in the field so the next call can stop
               // it.
               DispatcherTimer timer = resultTimer = new DispatcherTimer();
               timer.Interval = new TimeSpan(0, 0, 5);
               // The handler stops its own timer, so each timer hides the label once and then
               // stays idle.
               timer.Tick += (snd, ea) =>
               {
                   viewLogWin.lblResult.Visibility = Visibility.Hidden;
                   ((DispatcherTimer)snd).Stop();
               };
               timer.Start();
           }
           else
           {
               var viewLogWin = (ViewLog) WindowsHelper.LogWindow;
               viewLogWin.lblResult.Content = content;

               if (success)
               {
                   viewLogWin.lblResult.Foreground = Brushes.Green;
               }
               else
               {
                   viewLogWin.lblResult.Foreground = Brushes.Red;
               }

               viewLogWin.lblResult.Visibility = Visibility.Visible;

               if (resultTimer != null) resultTimer.Stop();
               DispatcherTimer timer = resultTimer = new DispatcherTimer();
               timer.Interval = new TimeSpan(0,0, 5);
               timer.Tick += (snd, ea) =>
               {
                   viewLogWin.lblResult.Visibility = Visibility.Hidden;
                   ((DispatcherTimer)snd).Stop();
               };
               timer.Start();
           }

            

        }

        /// <summary>
        /// Copies the whole text of the details window's txtDetails box to the system clipboard.
        /// </summary>
        private void copyToClipboard()
        {
            var viewLogDetWin = (ViewLogDetails)WindowsHelper.LogDetailsWindow;
            Clipboard.SetText(viewLogDetWin.txtDetails.Text);
        }

        /// <summary>
        /// Hides both the details window and the log window together, whichever command triggered
        /// it.
        /// </summary>
        private void windowClosing(CancelEventArgs s)
        {
            if (s != null)
            {
                s.Cancel = true;
            }
            WindowsHelper.LogDetailsWindow.Hide();
            WindowsHelper.LogWindow.Hide();
        }

        /// <summary>
        /// List items are StackPanels whose first child is a Label holding the log name; that name
        /// is saved and used to fetch the log.
        /// </summary>
        private void readLogFile(SelectionChangedEventArgs rea)
        {
            var listView = (ListView) rea.Source;
            var stackPanel = (StackPanel)listView.SelectedItem;

            // The selection is null when the list is cleared or refreshed, and then there is
            // nothing to load.
            if (stackPanel == null)
            {
                return;
            }

            var selectedItem = (Label) stackPanel.Children[0];
            selectedLog = selectedItem.Content.ToString();
            // The reply object is turned into a string before parsing.
            var message = config.ConfigClass.client.requestReplyMessage("GetLog", selectedItem.Content.ToString()).ToString();

            var dataTable = processLog(message);
            ViewLogListener.Instance.ReceiveLogText(dataTable);
        }
        #endregion

        #region "Misc"
        /// <summary>
        /// Builds a table with Date, Source Type, Log Level and Message columns, one row per line
        /// of the form date|source|level|message.
        /// </summary>
        private DataTable processLog(string message)
        {
            var logTable = new DataTable();
            logTable.Columns.Add("Date", typeof(DateTime));
            logTable.Columns.Add("Source Type", typeof(string));
            logTable.Columns.Add("Log Level", typeof(string));
            logTable.Columns.Add("Message", typeof(string));
            
            // Splitting on '\r' alone leaves a leading '\n' on each piece after the first when
            // lines end in "\r\n"; the TrimStart('\n') removes it.
            var parts = message.Split('\r');
            var text = "";
            foreach (var rowPart in parts)
            {
                text = rowPart.TrimStart('\r');
                text = rowPart.TrimStart('\n');
                var rowParts = text.Split('|');
                // Pieces with fewer than three fields, such as blank lines, are skipped. A piece
                // with exactly three fields fails when reading index 3 and gets the placeholder
                // row. Fields after the fourth are not used.
                if (rowParts.Length > 2)
                {
                    try{
                        var newRow = logTable.NewRow();

                        // A first field that DateTime.Parse cannot read also falls to the catch.
                        var dateTime = DateTime.Parse(rowParts[0]);
                        newRow[0] = dateTime;
                        newRow[1] = rowParts[1];
                        newRow[2] = rowParts[2];
                        newRow[3] = rowParts[3];
                        logTable.Rows.Add(newRow);
                    }
                    catch
                    {
                        // A placeholder row stamped with the current time keeps a bad line visible
                        // in the table instead of dropping it silently.
                        var newRow = logTable.NewRow();

                        newRow[0] = DateTime.Now;
                        newRow[1] = "?";
                        newRow[2] = "?";
                        newRow[3] = "Could not retrieve this row of log";
                        logTable.Rows.Add(newRow);
                    }
                }
            
            }

            return logTable;

        }
        #endregion

        #region "Commands"
        /// <summary>
        /// Each command is created once in the constructor, and the private setters keep outside
        /// code from replacing them.
        /// </summary>
        public ICommand closeWindow { get; private set; }
        public ICommand closeWin { get; private set; }
        public ICommand clipboardCopy { get; private set; }
        public ICommand selectedFile { get; private set; }
        public ICommand allCheckBox { get; private set; }
        public ICommand sendLog { get; private set; }
        public ICommand deleteLog { get; private set; }
        #endregion
    }
}
