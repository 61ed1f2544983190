using System.Collections.ObjectModel;
using System.Data;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using qualavex.agent.net.config;

namespace qualavex.agent.net.messaging
{
    /// <summary>
    /// The log viewer's state: the service's logs, each shown as a panel whose first child is a
    /// label holding the log's name, and the rows of the log being read.
    /// </summary>
    public class ViewLogListener : Listener
    {
        private static readonly ViewLogListener instance = new ViewLogListener();

        public static ViewLogListener Instance
        {
            get { return instance; }
        }

        private ObservableCollection<StackPanel> listOfLogs = new ObservableCollection<StackPanel>();
        private DataView logText;

        public ObservableCollection<StackPanel> ListOfLogs { get { return listOfLogs; } set { Set(ref listOfLogs, value); } }
        public DataView LogText { get { return logText; } set { Set(ref logText, value); } }

        /// <summary>
        /// Asks the service for the names of its logs; without an answer the list stays as it is.
        /// </summary>
        public void GetListOfLogs()
        {
            JArray names = ConfigClass.client.requestReplyMessage("GetLogLists", "") as JArray;
            if (names == null)
            {
                return;
            }
            ObservableCollection<StackPanel> logs = new ObservableCollection<StackPanel>();
            foreach (JToken name in names)
            {
                StackPanel item = new StackPanel();
                item.Orientation = Orientation.Horizontal;
                Label label = new Label();
                label.Content = name.ToString();
                item.Children.Add(label);
                logs.Add(item);
            }
            ListOfLogs = logs;
        }

        public void ReceiveLogText(DataTable logTable)
        {
            LogText = logTable == null ? null : logTable.DefaultView;
        }
    }
}
