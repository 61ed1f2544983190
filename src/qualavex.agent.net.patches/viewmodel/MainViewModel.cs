/*
 * Runs a patch utility window. It checks hosted MD5 text files for updates, then downloads,
 * verifies, unpacks and copies a zip over the installed client and service folders. btnCheck has
 * to run first, because it stores agentMD5, which Completed compares with the downloaded zip's
 * hash. btnPatchCli confirms with the user, checks that neither program is running and that the
 * client folder is writable, then starts an asynchronous download. ProgressChanged and Completed
 * handle the download's events, and Completed hands off to packageUnzip, which uses Copy. Progress
 * and results reach the log through App.updateModel and the controls through App.mainWindow.
 */
using System;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using qualavex.agent.net.patches.model;
using qualavex.agent.net.patches.common;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows.Controls;
using System.Reflection;
using System.Net;

namespace qualavex.agent.net.patches.viewmodel
{
    public class MainViewModel
    {
        /// <summary>
        /// Log lines shown in the window, starting with one entry that holds the version.
        /// </summary>
        private ObservableCollection<PathesModel> _models;
        private ICommand mUpdater;

        public MainViewModel()
        {
            _models = new ObservableCollection<PathesModel>
            {
                new PathesModel(){DisplayMessage="Patch Utility started: Version "+Assembly.GetEntryAssembly().GetName().Version.Major.ToString()+"."+Assembly.GetEntryAssembly().GetName().Version.Minor.ToString()+"."+Assembly.GetEntryAssembly().GetName().Version.Build.ToString()}
            };
            // The single-argument RelayCommand has no predicate, so these commands always report
            // CanExecute true. The buttons are switched through their IsEnabled properties
            // instead.
            btnCheckCmd = new RelayCommand(btnCheck); //Event handler for button Check
            btnPatchCliCmd = new RelayCommand(btnPatchCli); //Event handler for button Patch Client
            btnPatchSerCmd = new RelayCommand(btnPatchSer); //Event handler for button Patch Service
        }

        public ObservableCollection<PathesModel> models
        {
            get { return _models; }
            set { _models = value; }
        }

        // Command for the "Update" action
        public ICommand UpdateCommand
        {
            get
            {
                // The Updater is created lazily on first read, so every read returns the same
                // instance unless the setter replaces it.
                if (mUpdater == null)
                    mUpdater = new Updater();

                return mUpdater;
            }
            set
            {
                mUpdater = value;
            }
        }

        #region "ICommand objects"
        public RelayCommand btnCheckCmd { get; set; }
        public RelayCommand btnPatchSerCmd { get; set; }
        public RelayCommand btnPatchCliCmd { get; set; }
        #endregion

        /// <summary>
        /// Hashes read from the hosted text files by btnCheck. agentMD5 is the expected hash of the
        /// downloaded zip and is checked in Completed.
        /// </summary>
        private string newClientMd5 { get; set; }
        private string newServiceMd5 { get; set; }
        private string agentMD5 { get; set; }

        #region "Button Event Handlers"
        private void btnCheck(object parameter)
        {
            try
            {
                App.updateModel(">> CHECKING ...");
                // Cleared first so a failure below leaves no client or service hash from an
                // earlier check.
                newClientMd5 = "";
                newServiceMd5 = "";
                WebClient wc = new WebClient();
                
                //Get current md5 from hosted location.
                newClientMd5 =  wc.DownloadString("https://updates.example/public/updates/clientMd5.txt");
                // Removing CRLF lets a hash file that ends in a Windows line break still equal the
                // stored hash. A lone "\n" would remain.
                newClientMd5 = newClientMd5.Replace("\r\n", string.Empty);

                newServiceMd5 =  wc.DownloadString("https://updates.example/public/updates/serverMd5.txt");
                newServiceMd5 = newServiceMd5.Replace("\r\n", string.Empty);

                agentMD5 =  wc.DownloadString("https://updates.example/public/updates/agentMd5.txt");
                agentMD5 = agentMD5.Replace("\r\n", string.Empty);

                // An update is offered when either the client hash or the service hash differs;
                // the agent hash is not part of this test. Equals is ordinal and case-sensitive,
                // so the hex case must match on both sides.
                if (App.currentClientMD5.Equals(newClientMd5) && App.currentServiceMD5.Equals(newServiceMd5))
                {
                    App.updateModel(">> No new updates available please check again later.");
                }
                else
                { //has changes.
                    
                    App.updateModel(">> Update is available. Please click Update Now.");
                    // The client patch button is enabled here only after a change is detected,
                    // which ties patching to a prior check.
                    App.mainWindow.btnPatchCli.IsEnabled = true;
                }

            }
            catch
            {
                // Any exception thrown in the try block, whether from the network or from the
                // comparison, ends in this one message.
                App.updateModel("Failed to check updated. Please check internet connectivity.");
            }
        }

        private void btnPatchCli(object parameter)
        {
            String clientMessage = "Please note updating Contoso Medical Results Delivery will reset the client settings.\n\nThis WILL NOT affect the service.\n\nLaunching the updated client application will prompt you to setup/ reconnect to your current service. If unsure please consult the configuration manual before continuing.\n\nPlease close the Contoso Medical Results Delivery client and stopping the service before continuing. Click OK to continue update.";
            // Cancel is the default button, so pressing Enter on the warning does not start the
            // update.
            MessageBoxResult answer = MessageBox.Show(clientMessage, "Updating Contoso Medical Results Delivery Client", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);

            if (answer == MessageBoxResult.OK)
            {
                try
                {
                    // Processes are matched by name without the extension. Any running instance of
                    // either program stops the update before anything is written.
                    int clientProcessCount = Process.GetProcessesByName("qualavex.agent.net").Count();
                    int serviceProcessCount = Process.GetProcessesByName("qualavex.agent.net.service").Count();
                    if (clientProcessCount > 0 || serviceProcessCount > 0)
                    {
                        MessageBox.Show("You must close Contoso Medical Results Delivery before continuing.\n\nYou must stop Contoso Medical EDI Service before continuing.", App.mainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    
                    try
                    {
                        // Tests whether the installed client folder is writable by creating and
                        // removing a small file. Any exception here is reported as missing rights,
                        // whatever its real cause.
                        string path = System.IO.Path.GetDirectoryName(App.existingLocClient)+ "\\test.txt";

                        StreamWriter testWriter = new StreamWriter(new FileStream(path, FileMode.Create));
                        testWriter.WriteLine("TEST");
                        testWriter.Close();
                        testWriter.Dispose();
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                    }
                    catch
                    {
                        App.updateModel(">> Not authorized to update Program Files folder. Please run as administrator.");
                        MessageBox.Show("Not authorised to update Program Files folder. Please run as administrator.", App.mainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The download runs asynchronously, so this call returns at once. Errors
                    // during the transfer arrive in Completed, not in the catch below.
                    downloadZipFile();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Problem occurred while trying to update. See exception for details: \n\n" + ex.Message, App.mainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                    App.updateModel(">> Problem occurred while trying to update. See exception for details: ");
                    App.updateModel(">>ERROR<< " + ex.Message);
                }
            }
        }

        private void btnPatchSer(object parameter)
        {
        }
        #endregion

        #region "Untilities"
        /// <summary>
        /// Full path of the downloaded zip. downloadZipFile sets it, and Completed and packageUnzip
        /// read it.
        /// </summary>
        private string tmpFile { get; set; }
        //download patch from websites.
        private void downloadZipFile()
        {
            //show download diag
            App.mainWindow.lblPercent.Visibility = App.mainWindow.progressBar1.Visibility = Visibility.Visible;
            // All three buttons are disabled for the transfer. Completed re-enables Check and
            // Service but leaves Patch Client off.
            App.mainWindow.btnPatchCli.IsEnabled = false;
            App.mainWindow.btnCheck.IsEnabled = false;
            App.mainWindow.btnPatchSer.IsEnabled = false;

            App.updateModel(">> Downloading please wait...");
            string downloadUrl =  "https://updates.example/public/updates/agent.zip";
            string tempPath = Path.GetTempPath();
            // GetFileName of the URL gives "agent.zip", so the file is saved as agent.zip in the
            // temp folder.
            string name = Path.GetFileName(downloadUrl);

            tmpFile = Path.Combine(tempPath, name);

            //Download files here, see progress and completion here.
            WebClient client = new WebClient();
            // WebClient raises these events through the synchronization context captured when
            // DownloadFileAsync is called. When that call comes from a UI command, the handlers
            // run on the UI thread and can update controls.
            client.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
            client.DownloadFileAsync(new Uri(downloadUrl), tmpFile);
        }

        /// <summary>
        /// On progress changed update progress bar accordingly.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            int perc = 0;
            App.mainWindow.progressBar1.Value = e.ProgressPercentage;
            // Rescales the value to the bar's range. With Maximum 100 and ProgressPercentage 40
            // this is 40 / 100 * 100 = 40, shown as "40%". The division is done on doubles.
            perc = (int)(App.mainWindow.progressBar1.Value / App.mainWindow.progressBar1.Maximum * 100);
            App.mainWindow.lblPercent.Content = perc.ToString() + "%";
        }

        /// <summary>
        /// Do checking after download completed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            //hide download diag
            App.mainWindow.lblPercent.Visibility = App.mainWindow.progressBar1.Visibility = Visibility.Hidden;
            App.mainWindow.lblPercent.Content = "";
            App.mainWindow.btnCheck.IsEnabled = true;
            App.mainWindow.btnPatchSer.IsEnabled = true;
            // A failed or cancelled transfer stops here, before the file is hashed.
            if (e.Error != null || e.Cancelled)
            {
                App.updateModel(">> ERROR Downloading updates. " + (e.Error != null ? e.Error.Message : "The download was cancelled."));
                return;
            }
            //check MD5 here; a failed or cancelled download has returned above.
            string fileMd5 = App.CalculateMD5Hash(App.getFileBinary(tmpFile));
            // The zip's hash must equal agentMD5 from the last check, compared case-sensitively.
            // On a mismatch nothing is unpacked.
            if (!agentMD5.Equals(fileMd5))
            {
                App.updateModel(">> ERROR Downloading updates. Incorrect MD5 match! Please see administrator.");
                return;
            }

            App.updateModel(">> Download completed...applying updates...");
            packageUnzip();
        }
        
        /// <summary>
        /// Takes downloaded agent.zip packages, unzip it in temp, copy to respective folders, and finally delete all it's traces.
        /// </summary>
        private void packageUnzip()
        {
            try
            {
                string path = Path.GetTempPath();

                FastZip fz = new FastZip();
                // Extracts straight into the temp folder root. The archive is therefore expected
                // to hold top-level agent.net and agent.net.service folders, which the next test
                // requires.
                fz.ExtractZip(tmpFile, path, null);

                if (Directory.Exists(path + "\\agent.net")
                    && Directory.Exists(path + "\\agent.net.service"))
                {
                    //take precaution, prevent old libraries being reused.
                    if (Directory.Exists(path + "\\agent.net.service\\GnuPG"))
                    {
                        // Removing these from the extracted copy means Copy never writes them, so
                        // the installed GnuPG and Database folders and the service config file
                        // stay as they are.
                        Directory.Delete(path + "\\agent.net.service\\GnuPG", true);
                    }

                    if (Directory.Exists(path + "\\agent.net.service\\Database"))
                    {
                        Directory.Delete(path + "\\agent.net.service\\Database", true);
                    }
                    if (File.Exists(path + "\\agent.net.service\\qualavex.agent.net.service.exe.config"))
                    {
                        File.Delete(path + "\\agent.net.service\\qualavex.agent.net.service.exe.config");
                    }
                    // Client files go into the folder of App.existingLocClient and service files
                    // into the folder of App.existingLocService, overwriting files with the same
                    // name.
                    Copy(path + "\\agent.net", Path.GetDirectoryName(App.existingLocClient));
                    Copy(path + "\\agent.net.service", Path.GetDirectoryName(App.existingLocService));

                    //delete temp stuff.
                    Directory.Delete(path + "\\agent.net", true);
                    Directory.Delete(path + "\\agent.net.service", true);
                    // GetTempPath ends in a separator, so this names the zip that was downloaded
                    // into the same folder.
                    File.Delete(path + "agent.zip");

                    App.updateModel(">>> Update Completed! <<<");
                    MessageBox.Show("Update Completed!\n\nPlease restart your service and relaunch Contoso Medical Results Delivery to reconfigure.", App.mainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                { //zip file does not contain the folder.
                    App.updateModel(">> Update was unsuccessful. Download files not found.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from extraction, deletion or copying land here. Files already copied
                // stay in place.
                App.updateModel(">> Update unsuccessful. " + ex.Message);
                MessageBox.Show("Problem occurred while trying to update. See exception for details: \n\n" + ex.Message, App.mainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// Copy files from source directory into target directory. -recursive (directories inside inside)
        /// </summary>
        /// <param name="sourceDir">Target source.</param>
        /// <param name="targetDir">Mounting point in local machine.</param>
        public static void Copy(string sourceDir, string targetDir)
        {
            // Creating the target first lets a nested source folder be copied where no matching
            // folder exists yet; an existing folder is kept.
            Directory.CreateDirectory(targetDir);

            // Files are overwritten by name. Files in the target with no counterpart in the source
            // are left untouched.
            foreach (var file in Directory.GetFiles(sourceDir))
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);

            // Recurses once per subfolder, so the whole source tree is mirrored under the target.
            foreach (var directory in Directory.GetDirectories(sourceDir))
                Copy(directory, Path.Combine(targetDir, Path.GetFileName(directory)));
        }
        #endregion

        //Command class behind UpdateCommand
        private class Updater : ICommand
        {

            #region "ICommand Overrides"
            /// <summary>
            /// Always enabled, and CanExecuteChanged is never raised, so bindings never re-query
            /// it.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
            }

            #endregion
        }
    }
}
