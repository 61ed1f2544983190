using System.Collections.ObjectModel;

namespace qualavex.agent.net.messaging
{
    /// <summary>
    /// The connection window's list of the servers found, as "address (host name)".
    /// </summary>
    public class ConnWindowListener : Listener
    {
        private static readonly ConnWindowListener instance = new ConnWindowListener();

        public static ConnWindowListener Instance
        {
            get { return instance; }
        }

        private ObservableCollection<string> serverList;

        public ObservableCollection<string> ServerList { get { return serverList; } set { Set(ref serverList, value); } }

        public void ReceiveListServer(ObservableCollection<string> servers)
        {
            ServerList = servers;
        }
    }
}
