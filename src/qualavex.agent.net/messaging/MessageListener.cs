/*
 * Holds the status window's bindable state in one shared instance: each Receive method stores its
 * argument in a property whose Set raises a change notification for the bound window. Recent
 * events are kept as a newest-first list of timestamped strings that is changed on the UI thread,
 * and visibility words are parsed into Visibility values.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace qualavex.agent.net.messaging
{
    /// <summary>
    /// The status window's state: its message, the recent events, the site, server, save folder,
    /// version, download count, the status icons with their tooltips and the last download check.
    /// </summary>
    public class MessageListener : Listener
    {
        /// <summary>
        /// Created once when the class is first used; every caller shares it through Instance.
        /// </summary>
        private static readonly MessageListener instance = new MessageListener();

        public static MessageListener Instance
        {
            get { return instance; }
        }

        private string message;
        private string saveToPath;
        private string server;
        private string siteCode;
        private string version;
        private string downloadCount;
        private ImageSource internetIcon;
        private ImageSource serverIcon;
        private string iconToolTip;
        private string internetIconToolTip;
        private string lastCheck;
        /// <summary>
        /// Starts as Visibility.Visible, the enum's default, until ReceiveLastCheckSpinnerVisible
        /// sets it.
        /// </summary>
        private Visibility lastCheckSpinnerVisibility;

        /// <summary>
        /// Newest first, each "date time text" (the log detail view takes the first three words as
        /// the date).
        /// </summary>
        public ObservableCollection<string> RecentEventList { get; private set; }

        /// <summary>
        /// Private, so the only instance is the shared one; the event list exists before anything
        /// is added to it.
        /// </summary>
        private MessageListener()
        {
            RecentEventList = new ObservableCollection<string>();
        }

        /// <summary>
        /// MVVM Light's Set stores the value and raises PropertyChanged only when it differs from
        /// the current one.
        /// </summary>
        public string Message { get { return message; } set { Set(ref message, value); } }
        public string SaveToPath { get { return saveToPath; } set { Set(ref saveToPath, value); } }
        public string Server { get { return server; } set { Set(ref server, value); } }
        public string SiteCode { get { return siteCode; } set { Set(ref siteCode, value); } }
        public string Version { get { return version; } set { Set(ref version, value); } }
        public string DownloadCount { get { return downloadCount; } set { Set(ref downloadCount, value); } }
        public ImageSource InternetIcon { get { return internetIcon; } set { Set(ref internetIcon, value); } }
        public ImageSource ServerIcon { get { return serverIcon; } set { Set(ref serverIcon, value); } }
        public string IconToolTip { get { return iconToolTip; } set { Set(ref iconToolTip, value); } }
        public string InternetIconToolTip { get { return internetIconToolTip; } set { Set(ref internetIconToolTip, value); } }
        public string LastCheck { get { return lastCheck; } set { Set(ref lastCheck, value); } }
        public Visibility LastCheckSpinnerVisibility { get { return lastCheckSpinnerVisibility; } set { Set(ref lastCheckSpinnerVisibility, value); } }

        public void ReceiveMessage(string text)
        {
            Message = text;
        }

        public void ReceiveRecentEventList(string text)
        {
            // The en-AU culture fixes a day-first date and time format whatever the machine's
            // culture is; the text follows after one space.
            string entry = DateTime.Now.ToString(new CultureInfo("en-AU")) + " " + text;
            // Inserting at index 0 keeps the newest entry first; the bound collection is changed
            // on the UI thread.
            onUiThread(() => RecentEventList.Insert(0, entry));
        }

        public void ReceiveSaveToPathMessage(string text)
        {
            SaveToPath = text;
        }

        public void ReceiveServerMessage(string text)
        {
            Server = text;
        }

        public void ReceiveSiteCodeMessage(string text)
        {
            SiteCode = text;
        }

        public void ReceiveVersion(string text)
        {
            Version = text;
        }

        /// <summary>
        /// The count is kept as text and shown as given.
        /// </summary>
        public void ReceiveDownloadCount(string count)
        {
            DownloadCount = count;
        }

        /// <summary>
        /// type "server" sets the server connection icon; any other the internet icon.
        /// </summary>
        public void ReceiveIconMessage(ImageSource icon, string type)
        {
            // The comparison is case-sensitive: "Server" or null falls through to the internet
            // icon.
            if (type == "server")
            {
                ServerIcon = icon;
            }
            else
            {
                InternetIcon = icon;
            }
        }

        public void ReceiveIconToolTip(string text)
        {
            IconToolTip = text;
        }

        public void ReceiveInternetIconToolTip(string text)
        {
            InternetIconToolTip = text;
        }

        public void ReceiveLastCheckMessage(string text)
        {
            LastCheck = text;
        }

        public void ReceiveLastCheckSpinnerVisible(string state)
        {
            // An unrecognised word or null makes Enum.Parse throw, and the old visibility stays.
            LastCheckSpinnerVisibility = toVisibility(state);
        }
    }
}
