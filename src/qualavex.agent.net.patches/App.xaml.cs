/*
 * Starts the patching utility as a single instance, prepares its window and reports which
 * installed client and service executables it finds. The constructor first claims a machine-wide
 * mutex through main. It then writes an embedded zip library into the working folder and builds
 * the view model and the window. checkVersion searches fixed install paths and records each found
 * file's MD5, product version and location in static fields. When either program is missing, it
 * disables the patch and check buttons. updateModel queues lines to the window's message list
 * through the dispatcher, so any thread may call it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

using qualavex.agent.net.patches.model;
using qualavex.agent.net.patches.common;
using System.IO;
using System.Windows.Threading;
using qualavex.agent.net.patches.viewmodel;
using System.Diagnostics;

using System.Windows.Controls;

using System.Security.Cryptography;

namespace qualavex.agent.net.patches
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region "============== "
        /// <summary>
        /// Keeping the mutex in a static field keeps the owned mutex referenced for the life of the
        /// process, so later instances keep finding it taken.
        /// </summary>
        private static System.Threading.Mutex _instanceMutex = null;
        //main Window comes up so that can validate.
        public static MainWindow mainWindow;
        public static MainViewModel mvvm;

        /// <summary>
        /// checkVersion resets these four to empty strings and fills them only for files it finds;
        /// the two existingLoc fields stay null when nothing is found.
        /// </summary>
        public static string currentClientVersion; //Updated with DLL versions.
        public static string currentServiceVersion; //Updated with DLL versions.
        public static string currentClientMD5;
        public static string currentServiceMD5;
        public static string existingLocClient;
        public static string existingLocService;
        
        [STAThread()]
        static void main()
        {
            string appName = "Contoso Medical Patching Utility";
            bool mutexCreated;

            try
            {
                // The "Global\\" prefix makes the name visible across all sessions on the machine,
                // so a copy started in another user session is refused too; passing true makes the
                // first instance its owner.
                _instanceMutex = new System.Threading.Mutex(true, "Global\\" + appName, out mutexCreated);
                if (!mutexCreated)
                {
                    //There's already an instance of this app running , display a message box and exit this instance.
                    System.Windows.MessageBox.Show("Another Instance of the application is already running.", "Alert", MessageBoxButton.OK, MessageBoxImage.Warning);
                    _instanceMutex.Close();
                    System.Environment.Exit(1);
                }
                
            }
            catch
            {
                // Any exception while creating or checking the mutex also ends the process with
                // code 1.
                System.Environment.Exit(1);
            }
        }

        /// <summary>
        /// The paths are searched in order, so the Program Files (x86) copy wins when both paths
        /// exist.
        /// </summary>
        private List<string> clientLocations = new List<string> {
            "C:\\Program Files (x86)\\Contoso Medical Results Delivery\\agent.net\\qualavex.agent.net.exe",
            "C:\\Program Files\\Contoso Medical Results Delivery\\agent.net\\qualavex.agent.net.exe" };

        private List<string> serviceLocations = new List<string> {
            "C:\\Program Files (x86)\\Contoso Medical Results Delivery\\agent.net.service\\qualavex.agent.net.service.exe",
            "C:\\Program Files\\Contoso Medical Results Delivery\\agent.net.service\\qualavex.agent.net.service.exe"};

        //initializes the MVVM architecture.
        public App()
        {
            // main runs first, so a second instance exits before it writes any file or opens a
            // window.
            main();
            //Extract the ICSharpCode library for decompressing ZIP files.
            byte[] dllBuffer = qualavex.agent.net.patches.Properties.Resources.ICSharpCode_SharpZipLib;

            try
            {
                
                // The relative name resolves against the current working directory, and
                // FileMode.Create overwrites any copy already there; a failure is only written to
                // the console and startup continues.
                FileStream dllFile = new FileStream("ICSharpCode.SharpZipLib.dll", FileMode.Create, FileAccess.Write);
                dllFile.Write(dllBuffer, 0, dllBuffer.Length);
                dllFile.Close();

            }
            catch(Exception ex)
            {
                Console.WriteLine("Exception caught in process: {0}", ex.ToString());
            }

            // Both objects must exist before checkVersion, which disables window buttons and
            // queues messages that use mvvm and mainWindow.
            mvvm = new MainViewModel();            
            mainWindow = new MainWindow();

            mainWindow.progressBar1.Minimum = 0;
            mainWindow.progressBar1.Maximum = 100;
            
            mainWindow.DataContext = mvvm;
            checkVersion();

            mainWindow.Show(); //Show mainWindow.
        }

        private void checkVersion()
        {
            //get the directory where the client installed.
            currentClientMD5 =  "";
            currentServiceMD5 = "";
            currentClientVersion  = "";
            currentServiceVersion = "";

            foreach(string path in clientLocations)
            {
                if(File.Exists(path))
                {
                    // The hash is the file's MD5 as 32 lowercase hex digits; if hashing throws,
                    // the result is empty and the file counts as not found in the check below.
                    currentClientMD5 = CalculateMD5Hash(getFileBinary(path)) ?? "";
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);
                    // ProductVersion can be null when the file carries no version resource; the
                    // fallback keeps the field an empty string.
                    currentClientVersion = versionInfo.ProductVersion ?? "";
                    existingLocClient = path;
                    break;
                }
            }

            foreach (string path in serviceLocations)
            {
                if (File.Exists(path))
                {
                    currentServiceMD5 = CalculateMD5Hash(getFileBinary(path)) ?? "";
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);
                    currentServiceVersion = versionInfo.ProductVersion ?? "";
                    existingLocService = path;
                    break;
                }
            }

            // Both programs must be found; if either is missing, patching and checking are
            // switched off and no version is reported.
            if (currentClientMD5.Equals("") || currentServiceMD5.Equals(""))
            {
                updateModel(">> Can't find Contoso Medical software installed!");
                mainWindow.btnPatchCli.IsEnabled = false;
                mainWindow.btnCheck.IsEnabled = false;
                return;
            }

            // Only the client's version is shown; the service's version is kept in
            // currentServiceVersion without a message.
            if(currentClientVersion != "")
                updateModel(">> Installed version: " + currentClientVersion);
        }

        public static byte[] getFileBinary(string path)
        {
            FileStream fs = null;
            try
            {
                fs = File.OpenRead(path);
                // The whole file goes into one array sized from its length, so Convert.ToInt32
                // throws OverflowException for files longer than Int32.MaxValue bytes.
                byte[] fileContent = new byte[fs.Length];
                fs.Read(fileContent, 0, Convert.ToInt32(fs.Length));
                return fileContent;
            }
            finally
            {
                // The finally block closes the stream whether or not reading throws; any exception
                // still reaches the caller.
                if(fs != null )
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }
        #endregion
        #region "UTILITIES" 
        //Update Logs.
        public static void updateModel(string text)
        {
            // BeginInvoke queues the update at Background priority and returns at once, so worker
            // threads can log without touching the window; updates queued at the same priority run
            // in call order.
            App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(()=> { 
                mvvm.models.Add(new PathesModel(){DisplayMessage = text});
                // Selecting the last item and scrolling to it keeps the newest message in view.
                mainWindow.lvMessages.SelectedIndex = mainWindow.lvMessages.Items.Count - 1;
                mainWindow.lvMessages.ScrollIntoView(mainWindow.lvMessages.SelectedItem);
                }));
        }
        /// <summary>
        /// Calculates Hash value , here md5 value of the object specified.
        /// </summary>
        /// <param name="input">INPUT obejct</param>
        /// <returns>Returns Md% hash of Object input</returns>
        public static string CalculateMD5Hash(byte[] input)
        {
            // step 1, calculate MD5 hash from input
            StringBuilder sb = new StringBuilder();
            try
            {

                // A null input appends "-1" before throwing, and the catch swallows the exception,
                // so null yields "-1". Any other hashing error returns whatever was built,
                // normally an empty string.
                if (input != null)
                {
                    MD5 md5 = System.Security.Cryptography.
                    MD5.Create();
                    byte[] hash = md5.ComputeHash(input);

                    for (int i = 0; i < hash.Length; i++)
                    {
                        // Each byte becomes two uppercase hex digits, for example 0x0A gives "0A".
                        // The final ToLower turns the 32-digit result into lowercase, such as
                        // "0a...".
                        sb.Append(hash[i].ToString("X2"));
                    }
                }
                else
                {
                    System.Console.WriteLine("Check MD5 but input is null");
                    sb.Append("-1");
                    throw new ArgumentNullException("input is null");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error occurred at CalculateMD5: " + ex.Message);
            }
            return sb.ToString().ToLower();
        }
        #endregion
    }
}
