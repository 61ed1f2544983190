/*
 * Backs the pages of a setup wizard: each ICommand built in the constructor forwards to a private
 * handler that toggles wizard buttons through SettingsWizardListener, reads a text file from the
 * Docs folder under the application base directory into a bound property, or opens another window.
 * The request page handler reads Docs\request.txt, appends current values from
 * SettingsWindowListener to labelled lines and copies those values into UserSettings. The print
 * handler rereads the same template and fills it from UserSettings, so it shows the entered values
 * once the request page has loaded. The printed text is laid out as a FlowDocument, written to a
 * temporary XPS file and shown in a DocumentViewer inside a window built from a XAML string; the
 * file is deleted afterwards.
 */
using qualavex.agent.net.helper;
using qualavex.agent.net.messaging;
using qualavex.agent.net.settings;
using qualavex.agent.net.config;
using MahApps.Metro.Controls;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.Windows.Input;
using Microsoft.Win32;


namespace qualavex.agent.net.mvvm.ViewModel
{
    public class SetupPagesViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Browser helper created on first use by GetBrowserClass and then reused for every later
        /// remote browse from this view model.
        /// </summary>
        private qualavex.agent.net.BrowserHelper.BrowserClass _browserClass;

        #region Command declarations
        
        /// <summary>
        /// Each command is assigned once in the constructor; the private setters keep callers from
        /// replacing them.
        /// </summary>
        public System.Windows.Input.ICommand page2Loaded { get; private set; }
        public System.Windows.Input.ICommand iAgree { get; private set; }
        public System.Windows.Input.ICommand iDisagree { get; private set; }
        public System.Windows.Input.ICommand localConnection { get; private set; }
        public System.Windows.Input.ICommand remoteConnection { get; private set; }
        public System.Windows.Input.ICommand refreshServerList { get; private set; }
        public System.Windows.Input.ICommand enterIP { get; private set; }
        public System.Windows.Input.ICommand page11Loaded { get; private set; }
        public System.Windows.Input.ICommand printRequest { get; private set; }
        public System.Windows.Input.ICommand showInstallLogs { get; private set; }
        public System.Windows.Input.ICommand browseWindow { get; private set; }
      
        #region preview 
        private string _previewWindowXaml = @"<Window
        xmlns                 ='http://schemas.microsoft.com/netfx/2007/xaml/presentation'
        xmlns:x               ='http://schemas.microsoft.com/winfx/2006/xaml'
        Title                 ='Print Preview - @@TITLE'
        Height                ='700'
        Width                 ='830'
        Icon                  ='/qualavex.agent.net;component/Icons/icon_imvsresults.gif'
        WindowStartupLocation ='CenterOwner'>
        <DocumentViewer Name='dv1'/>
     </Window>";
        #endregion
        #endregion
        /// <summary>
        /// Wraps each handler in a RelayCommand whose can-execute predicate always returns true, so
        /// none of these commands is disabled by its own predicate; the two page-loaded commands
        /// receive the RoutedEventArgs of the load event.
        /// </summary>
        public SetupPagesViewModel()
        {
            page2Loaded = new GalaSoft.MvvmLight.Command.RelayCommand<RoutedEventArgs>(
                (s) =>
                {
                    page2LoadedEvent(s);
                }, (s) => true);
            iAgree = new GalaSoft.MvvmLight.Command.RelayCommand(
                () =>
                {
                    iAgreeEvent();
                }, () => true);
            iDisagree = new GalaSoft.MvvmLight.Command.RelayCommand(
                () =>
                {
                    iDisagreeEvent();
                }, () => true);
            localConnection = new GalaSoft.MvvmLight.Command.RelayCommand(
                () =>
                {
                    localConnectionRadioEvent();
                }, () => true);
            remoteConnection = new GalaSoft.MvvmLight.Command.RelayCommand(
                () =>
                {
                    remoteConnectionRadioEvent();
                }, () => true);
            refreshServerList = new GalaSoft.MvvmLight.Command.RelayCommand(
                () =>
                {
                    refreshServerListEvent();
                }, () => true);
            page11Loaded = new GalaSoft.MvvmLight.Command.RelayCommand<RoutedEventArgs>(
                (s) =>
                {
                    page11LoadedEvent(s);
                }, (s) => true);
            printRequest = new GalaSoft.MvvmLight.Command.RelayCommand(
                () =>
                {
                    printRequestEvent();
                }, () => true);
            showInstallLogs = new GalaSoft.MvvmLight.Command.RelayCommand(
                () =>
                {
                    showInstallLogsEvent();
                }, () => true);
            browseWindow = new GalaSoft.MvvmLight.Command.RelayCommand(
                () =>
                {
                    browseWindowEvent();
                }, () => true);
            enterIP = new GalaSoft.MvvmLight.Command.RelayCommand(
                () =>
                {
                    enterServerIP();
                }, () => true);
        }
        /// <summary>
        /// Show opens the ServerIP window without waiting, so ServerList is reassigned from
        /// ConfigClass.availableServers at once, before anything is entered there;
        /// refreshServerList rereads the same source later.
        /// </summary>
        void enterServerIP()
        {
            var win = new qualavex.agent.net.Views.ServerIP();
            win.Show();
            ServerList = ConfigClass.availableServers;
        }
        /// <summary>
        /// Picks the save path according to where the server is. If the configured server IP is the
        /// loopback address or this machine's local address, a local folder dialog is used;
        /// otherwise a path tree built by the browser helper is shown in a modal window.
        /// </summary>
        void browseWindowEvent()
        {
            if (ConfigClass.serverIP == "127.0.0.1" || ConfigClass.serverIP == Helper.getLocalIPAddress())
            {
                var fbd = new System.Windows.Forms.FolderBrowserDialog();
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {

                    // Only an OK result stores the path; Cancel leaves UserSettings.txtSavePath
                    // unchanged. The new path is also passed to the settings window listener.
                    UserSettings.txtSavePath = fbd.SelectedPath;
                    qualavex.agent.net.messaging.SettingsWindowListener.Instance.SavePath(UserSettings.txtSavePath);
                }
            }
            else
            {
                // The wait cursor covers building the tree, which starts from the current save
                // path; it is reset to the arrow before ShowDialog so the modal browser shows the
                // normal cursor.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                GetBrowserClass.SetTreeViewItems(UserSettings.txtSavePath);
                // Shares the cached helper through ConfigClass, and clears the tree view before
                // adding so repeated browsing does not stack a second tree.
                ConfigClass.browserClass = GetBrowserClass;
                Browser browser = WindowsHelper.BrowserWindow as Browser;
                browser.tvBrowser.Items.Clear();
                browser.tvBrowser.Items.Add(ConfigClass.browserClass.ListOfTrees);
                browser.tvBrowser.UpdateLayout();
                // The owner follows the UI style in use, so the modal browser stays tied to
                // whichever settings window is open.
                if (App.Metro)
                {
                    browser.Owner = WindowsHelper.SettingsWizardMain;
                }
                else
                {
                    browser.Owner = WindowsHelper.settingsWindow;
                }
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                WindowsHelper.BrowserWindow.ShowDialog(); 
            }
            
        }
      
        /// <summary>
        /// Creates the browser helper on first access and returns the same instance afterwards.
        /// </summary>
        qualavex.agent.net.BrowserHelper.BrowserClass GetBrowserClass
        {
            get
            {
                if (_browserClass == null)
                {
                    _browserClass = new qualavex.agent.net.BrowserHelper.BrowserClass();
                }
                return _browserClass;
            }
        }  
        /// <summary>
        /// Builds the service install log path from the executing assembly's file path and opens it
        /// in Notepad. Because DirectoryInfo is made from the file path, its first Parent is the
        /// assembly's folder. For example, C:\A\B\x.exe climbs two levels to C:\A, giving
        /// C:\A\agent.net.service\ plus the log name. Under the debugger, C:\S\proj\bin\debug\x.exe
        /// climbs four levels to C:\S, then adds agent.net.service\bin\debug\.
        /// </summary>
        void showInstallLogsEvent()
        {
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            DirectoryInfo directoryInfo = new DirectoryInfo(path)    ;
            var logFileName = "qualavex.agent.net.service.InstallLog";
            if (System.Diagnostics.Debugger.IsAttached)
            {
                directoryInfo = directoryInfo.Parent.Parent.Parent.Parent;
                path = directoryInfo.FullName + @"\agent.net.service\bin\debug\"+ logFileName;
            }
            else
            {
                directoryInfo = directoryInfo.Parent.Parent;
                path = directoryInfo.FullName + @"\agent.net.service\"+ logFileName;
            }
            Process.Start("notepad.exe", path);
        }

        /// <summary>
        /// Next is enabled before the preview opens, so it stays enabled even if the preview
        /// throws; any exception is reported by showing its stack trace.
        /// </summary>
        void printRequestEvent()
        {
            try
            {
                SettingsWizardListener.Instance.ReceiveNextButtonState(true);
                DoPreview("Print Request");

            }
            catch (Exception ec)
            {
                MessageBox.Show(ec.StackTrace.ToString());
            }
        }
        /// <summary>
        /// Builds and shows a modal print preview of the request template. It reads
        /// Docs\request.txt in full, rewrites each line containing a known label with that label
        /// and the matching UserSettings value, drops lines containing &lt;PAGEBREAK&gt;, and
        /// renders the rest as a single paragraph.
        /// </summary>
        internal void DoPreview(string title)
        {
            string requestFilePath = AppDomain.CurrentDomain.BaseDirectory + @"\Docs\request.txt";
            StreamReader readStream = new StreamReader(requestFilePath);
            string text = readStream.ReadToEnd();
            readStream.Close();
            readStream.Dispose();


            OperatingSystem os = Environment.OSVersion;


           // Splitting on Environment.NewLine with StringSplitOptions.None keeps empty entries, so
           // blank lines in the template survive the rebuild below.
           string[] fileLines = text.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            for(int i = 0; i < fileLines.Length; i++)
            {

                // Each match replaces the whole line, so text after the label in the template is
                // discarded. For example, "Telephone     : 123" becomes "Telephone     : "
                // followed by UserSettings.txtPhone. A label only matches if its spacing matches
                // the template exactly.
                if(fileLines[i].Contains("Installed on  :"))
                {
                    fileLines[i] = "Installed on  : " + DateTime.Now.ToString();
                }
                if (fileLines[i].Contains("Surgery       :"))
                {
                    fileLines[i] = "Surgery       : " + UserSettings.txtSurgeryName;
                }
                if (fileLines[i].Contains("Address       :"))
                {
                    fileLines[i] = "Address       : " + UserSettings.txtAddress1 + " " + UserSettings.txtAddress2;
                }
                if (fileLines[i].Contains("Suburb        :"))
                {
                    fileLines[i] = "Suburb        : " + UserSettings.txtSuburb ;
                    
                }
                if (fileLines[i].Contains("Telephone     :"))
                {
                    fileLines[i] = "Telephone     : " + UserSettings.txtPhone;
                }
                if (fileLines[i].Contains("Contact name  :"))
                {
                    fileLines[i] = "Contact name  : " + UserSettings.txtFirstName+" " + UserSettings.txtLastName;

                }
                if (fileLines[i].Contains("Suburb        :"))
                {
                    fileLines[i] = "Suburb        : " + UserSettings.txtSuburb;

                }
                if (fileLines[i].Contains("Install path  :"))
                {
                    fileLines[i] = "Install path  : " + AppDomain.CurrentDomain.BaseDirectory;
                }
                if (fileLines[i].Contains("Site code     :"))
                {
                    fileLines[i] = "Site code     : " + UserSettings.txtSiteCode;
                }
                if (fileLines[i].Contains("Save path     :"))
                {
                    fileLines[i] = "Save path     : " + UserSettings.txtSavePath;
                }
                if (fileLines[i].Contains("Platform      :"))
                {
                    fileLines[i] = "Platform      : "+ Environment.OSVersion + " " + os.Platform;
                }

            }
            // The text is rebuilt by concatenation, with a NewLine after every kept line including
            // the last. Lines containing <PAGEBREAK> are dropped, so the preview flows as one
            // continuous paragraph.
            text = "";
            foreach (string s in fileLines)
            {
                if (!s.Contains("<PAGEBREAK>"))
                {
                    text = text + s + Environment.NewLine;
                }
            }

            // A random file name in the temp folder gives this preview its own XPS file, which the
            // finally block removes.
            string outputXpsFilename = Path.GetTempPath();
            outputXpsFilename = outputXpsFilename + @"\" + Path.GetRandomFileName();

            //flowdocument for content
            //paginator for pages
            //xps writer to create xps uri
            //xpsdocument to access the resulting xps file
            //fixseqdoc for displaying xps in document viewer
            FlowDocument doc = new FlowDocument();
            Paragraph p = new Paragraph();
            p.FontSize = 12;
            p.Inlines.Add(text);
            doc.Blocks.Add(p);
            DocumentPaginator paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;

            // At 96 units per inch, 816 by 1056 is an 8.5 by 11 inch page, and 72 units of side
            // padding is three quarters of an inch. An infinite ColumnWidth keeps the FlowDocument
            // to a single column spanning the page.
            paginator.PageSize = new System.Windows.Size(816, 1056);
            doc.PagePadding = new Thickness(72, 50, 72, 50);
            doc.ColumnWidth = double.PositiveInfinity;

            try
            {
                // Disposing the package at the end of this using block completes the write before
                // the same file is reopened read-only for display.
                using (XpsDocument xpsDoc = new XpsDocument(outputXpsFilename, FileAccess.ReadWrite))
                {
                    XpsDocumentWriter xw = XpsDocument.CreateXpsDocumentWriter(xpsDoc);
                    xw.Write(paginator);
                }

                // The read package stays open until ShowDialog returns, because the viewer pulls
                // pages from it while the preview is shown.
                using (XpsDocument xpsdoc2 = new XpsDocument(outputXpsFilename, FileAccess.Read))
                {
                    FixedDocumentSequence xpsSeq = xpsdoc2.GetFixedDocumentSequence();

                    string xaml = _previewWindowXaml;
                    // The preview template quotes its attributes with single quotes, so any
                    // apostrophe in the title is escaped as &apos;. Left raw, it would end the
                    // Title attribute early and XamlReader.Load would fail.
                    xaml = xaml.Replace("@@TITLE", title.Replace("'", "&apos;"));

                    using (System.Xml.XmlReader xr = new System.Xml.XmlTextReader(new System.IO.StringReader(xaml)))
                    {
                        Window previewWin = System.Windows.Markup.XamlReader.Load(xr) as Window;
                        // The viewer is located by the name given in the template and fed the
                        // fixed document sequence read back from the XPS file.
                        DocumentViewer docViewer = System.Windows.LogicalTreeHelper.FindLogicalNode(previewWin, "dv1") as DocumentViewer;
                        docViewer.Document = xpsSeq;
                        previewWin.ShowDialog();
                    }
                }
            }
            finally
            {
                // Runs whether the preview succeeded or threw; a failed delete is swallowed, so
                // cleanup cannot replace an exception from the preview or end the print command.
                if (System.IO.File.Exists(outputXpsFilename))
                {
                    try
                    {
                        System.IO.File.Delete(outputXpsFilename);
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Reassigns from the same ConfigClass source; the setter raises PropertyChanged even when
        /// the reference is unchanged, so the bound list refreshes.
        /// </summary>
        void refreshServerListEvent()
        {
            ServerList = ConfigClass.availableServers;
        }
        /// <summary>
        /// The local connection sends false as the server list box state and the remote connection
        /// sends true; what that flag does is up to the listener.
        /// </summary>
        void localConnectionRadioEvent()
        {

            qualavex.agent.net.messaging.SettingsWizardListener.Instance.ReceiveServerListBoxState(false);
        }
        void remoteConnectionRadioEvent()
        {
            qualavex.agent.net.messaging.SettingsWizardListener.Instance.ReceiveServerListBoxState(true);
        }

        /// <summary>
        /// On the licence page, agreeing enables Next and disagreeing disables it.
        /// </summary>
        void iAgreeEvent()
        {
            qualavex.agent.net.messaging.SettingsWizardListener.Instance.ReceiveNextButtonState(true);
        }
        void iDisagreeEvent()
        {
            qualavex.agent.net.messaging.SettingsWizardListener.Instance.ReceiveNextButtonState(false);

        }
        /// <summary>
        /// Disables Next on every load, so the licence must be agreed to again. The file is read
        /// only while licenseText is null or empty, so later loads reuse the cached text. The error
        /// text stored on a failed read is non-empty, so the read is not retried.
        /// </summary>
        void page2LoadedEvent(RoutedEventArgs rea)
        {
            qualavex.agent.net.messaging.SettingsWizardListener.Instance.ReceiveNextButtonState(false);
            if (licenseText == null)
            {
                licenseText = "";
            }
            if (licenseText == "")
            {

                try
                {
                    string licenseFilePath = AppDomain.CurrentDomain.BaseDirectory + "Docs\\license.txt";
                    StreamReader readStream = new StreamReader(licenseFilePath);
                    licenseText = readStream.ReadToEnd();
                    readStream.Dispose();
                    readStream.Close();
                }
                catch
                {
                    licenseText = "Could not read license file";
                }
            }
        }
        /// <summary>
        /// event for when page11 loades
        /// interrogates and loads the request to do file into a string for various purposes
        /// </summary>
        /// <param name="rea"></param>
        void page11LoadedEvent(RoutedEventArgs rea)
        {
            // Disables Next and relabels it Finish. Each template line gets the current
            // SettingsWindowListener value for every label it contains, appended after a space.
            // Those values are also copied into UserSettings, which is where DoPreview reads them.
            qualavex.agent.net.messaging.SettingsWizardListener.Instance.ReceiveNextButtonState(false);
            requestText = "";
            qualavex.agent.net.messaging.SettingsWizardListener.Instance.ReceiveNextButtonText("Finish");
            try
            {



                string requestFilePath = AppDomain.CurrentDomain.BaseDirectory + "Docs\\request.txt";
                StreamReader readStream = new StreamReader(requestFilePath);
                string line = "";
               
                OperatingSystem os = Environment.OSVersion;

                // Peek returns -1 at the end of the stream, which ends the loop.
                while (readStream.Peek() >= 0)
                {
                    line = readStream.ReadLine();
                    // The checks are not exclusive and match on the bare word. A line containing
                    // two labels gets both values appended, and any line containing "Address" is
                    // extended; for example, "Suburb        :" gains a space and the suburb.
                    if (line.Contains("Installed on"))
                    {
                        line = line + " " + DateTime.Now.ToString();
                    }
                    if (line.Contains("Surgery"))
                    {
                        line = line + " " + SettingsWindowListener.Instance.txtSurgeryName;
                        UserSettings.txtSurgeryName = SettingsWindowListener.Instance.txtSurgeryName;
                    }
                    if (line.Contains("Address"))
                    {
                        line = line + " " + SettingsWindowListener.Instance.txtAddress1 + ", " + SettingsWindowListener.Instance.txtAddress2;
                        UserSettings.txtAddress1 = SettingsWindowListener.Instance.txtAddress1;
                        UserSettings.txtAddress2 = SettingsWindowListener.Instance.txtAddress2;
                    }
                    if (line.Contains("Suburb"))
                    {
                        line = line + " " + SettingsWindowListener.Instance.txtSuburb;
                        UserSettings.txtSuburb = SettingsWindowListener.Instance.txtSuburb;
                    }
                    if (line.Contains("Telephone"))
                    {
                        line = line + " " + SettingsWindowListener.Instance.txtPhone;
                        UserSettings.txtPhone = SettingsWindowListener.Instance.txtPhone;
                    }
                    if (line.Contains("Contact name"))
                    {
                        line = line + " " + SettingsWindowListener.Instance.txtFirstName + " " + SettingsWindowListener.Instance.txtLastName;
                        UserSettings.txtFirstName = SettingsWindowListener.Instance.txtFirstName;
                        UserSettings.txtLastName = SettingsWindowListener.Instance.txtLastName;
                    }
                    if (line.Contains("Install path"))
                    {
                        line = line + " " + AppDomain.CurrentDomain.BaseDirectory;
                    }
                    if (line.Contains("Site code"))
                    {
                        line = line + " " + SettingsWindowListener.Instance.txtSiteCode;
                        UserSettings.txtSiteCode = SettingsWindowListener.Instance.txtSiteCode;
                    }
                    
                    if (line.Contains("Save path"))
                    {
                        line = line + " " + SettingsWindowListener.Instance.txtSavePath;
                        UserSettings.txtSavePath = SettingsWindowListener.Instance.txtSavePath;
                    }
                    if (line.Contains("Platform"))
                    {
                        line = line + " " + Environment.OSVersion + " " + os.Platform;
                    }
                    // Lines are joined with CRLF, so the bound text also ends with one.
                    requestText = requestText + line + "\r\n";
                }

                readStream.Dispose();
                readStream.Close();


            }
            catch
            {
                // Any failure, including a missing file, replaces the partly built text with this
                // message.
                requestText = "Could not read request file";
            }
        }

        #region DATA BINDING
        /// <summary>
        /// Like the other bound properties, these setters raise PropertyChanged with the property's
        /// name on every assignment, even when the value is unchanged.
        /// </summary>
        public string requestText
        {
            get { return _requestText; }
            set
            {
                _requestText = value;
                RaisePropertyChanged("requestText");
            }
        }

        public string licenseText
        {
            get
            {
                return _licenseText;
            }
            set
            {
                _licenseText = value;
                RaisePropertyChanged("licenseText");
            }
        }

        private string _requestText;
        private string _licenseText;


        public ObservableCollection<string> ServerList
        {
            get
            {
                return _serverList;
            }
            set
            {
                _serverList = value;
                RaisePropertyChanged("ServerList");
            }
        }
        private ObservableCollection<string> _serverList;


        public string lbFoundServers_Selected
        {
            get
            {
                return _lbFoundServers_Selected;
            }
            set
            {
                _lbFoundServers_Selected = value;
                RaisePropertyChanged("lbFoundServers_Selected");
            }
        }
        private string _lbFoundServers_Selected;

        #endregion




    }



}
