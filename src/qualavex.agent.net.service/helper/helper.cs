/*
 * Static helpers for the agent service: a connectivity probe that records its outcome in
 * ConfigClass.internetStatus, an app.config writer, folder browsing and write-permission checks,
 * and the result-import pipeline. In that pipeline ImportFilesFromSavePath copies the configured
 * destinationDir into the Results folder under EDI_Service.resultScanLock, and
 * checkResultDirectory then hands each top-level file there to processDownloads. processDownloads
 * routes by extension to HL7Parser, PITParser or a plain Message row, and a file that fails is
 * moved to Results\Errors. EDI_Service.ProcessMessage is the shared flag that keeps scans from
 * overlapping, and the static webRequest links checkServerStatus to FinishWebRequest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using qualavex.agent.net.service.Model;
using qualavex.agent.net.service.logging;
using qualavex.agent.net.service.dataAccess;
using qualavex.agent.net.service.messaging.hl7parser;
using qualavex.agent.net.service.messaging.PITParser;
using qualavex.agent.net.service.config;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Net;
using System.Configuration;
namespace qualavex.agent.net.service.helper
{
    [Serializable]
    class Helper
    {
        /// <summary>
        /// Created anew by each checkServerStatus call; FinishWebRequest ends its pending response,
        /// so the IAsyncResult it gets must belong to the request currently stored here.
        /// </summary>
        public static HttpWebRequest webRequest;
        /// <summary>
        /// return status of qualavex server as bool type
        /// </summary>
        /// <returns></returns>
        public static bool checkServerStatus()
        {
            try
            {
                webRequest = (HttpWebRequest)WebRequest.Create(ConfigClass.internetCheckUrl);  //using specific qualavex server for check
                // In milliseconds: after four seconds without a response GetResponse throws and
                // the catch below records the server as unreachable.
                webRequest.Timeout = 4000;
                //check if use proxy settings
                if (ConfigClass.proxyHost != "" && ConfigClass.proxyPort != "")
                {
                    int port;
                    // The proxy is applied only when both host and port are set and the port
                    // parses as an integer; an unparsable port leaves the request with neither the
                    // proxy nor the default credentials set in the else branch.
                    if (int.TryParse(ConfigClass.proxyPort, out port))
                    {
                        WebProxy proxy = new WebProxy(ConfigClass.proxyHost, port);
                        // With no proxy user configured the proxy gets the process's default
                        // credentials; otherwise it gets the configured user name and password.
                        proxy.Credentials = string.IsNullOrEmpty(ConfigClass.proxyUser) ? System.Net.CredentialCache.DefaultCredentials : new NetworkCredential(ConfigClass.proxyUser, ConfigClass.proxyPassword);
                        webRequest.Proxy = proxy;

                    }
                }
                else
                {
                    // On the direct path the request itself carries the running account's default
                    // network credentials.
                    webRequest.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                }
                HttpWebResponse myHttpWebResponse = (HttpWebResponse)webRequest.GetResponse();
                // GetResponse throws for error statuses, so this line normally records true; the
                // method returns true whenever a response arrived at all. The status is read
                // before the response is closed.
                ConfigClass.internetStatus = myHttpWebResponse.StatusCode == HttpStatusCode.OK;
                Stream streamResponse = myHttpWebResponse.GetResponseStream();
                StreamReader streamRead = new StreamReader(streamResponse);
                streamRead.ReadToEnd();
                streamResponse.Close();
                streamRead.Close();
                // Release the HttpWebResponse
                myHttpWebResponse.Close();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("No internet. Timed out ... " + ex.Message);
                // Any failure, whether timeout, name lookup, proxy or an error status, marks the
                // server as offline in the shared flag.
                ConfigClass.internetStatus = false;
                return false;
            }
        }
        /// <summary>
        /// Completion step for an asynchronous request on the shared webRequest: it sets the same
        /// internetStatus flag from the status code and writes the response body to the console.
        /// </summary>
        public static void FinishWebRequest(IAsyncResult result)
        {
            HttpWebResponse response = (HttpWebResponse)webRequest.EndGetResponse(result);
            ConfigClass.internetStatus = response.StatusCode == HttpStatusCode.OK;
            Stream streamResponse = response.GetResponseStream();
            StreamReader streamRead = new StreamReader(streamResponse);
            string responseString = streamRead.ReadToEnd();
            Console.WriteLine(responseString);
            streamResponse.Close();
            streamRead.Close();
            response.Close();
        }
        public static void writeToAppConfig(string settingName, string settingValue)
        {
            // Opens the running executable's own .config file, not a per-user one.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing first leaves the key holding only the new value, whether or not it already
            // existed.
            config.AppSettings.Settings.Remove(settingName);
            config.AppSettings.Settings.Add(settingName, settingValue);
            config.Save(ConfigurationSaveMode.Modified);
            // Drops the cached appSettings section so later ConfigurationManager reads see the
            // value just saved.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Builds a flat list describing a folder tree for display. Every drive whose root exists
        /// appears; on the drive holding the path each ancestor is listed with a trailing "\|",
        /// then the folder's siblings, with the folder itself marked "|" and followed by its
        /// subfolders and "&lt;&gt;", and finally "&lt;end&gt;". For C:\Data\Reports this gives
        /// "C:\|", "C:\Data\|", the folders of C:\Data including "C:\Data\Reports|", its subfolders
        /// and "&lt;&gt;" in sibling order, then "&lt;end&gt;"; other drives add entries such as
        /// "D:\" in drive order.
        /// </summary>
        public static List<string> getServerPath(string path)
        {
            try
            {
                char separator = '\\';
                DriveInfo[] drives;
                drives = DriveInfo.GetDrives();
                string[] pathParts;
                List<string> folderList = new List<string>();
                int j, i, k, g;
                int loop = 0;
                DirectoryInfo compareDir, parent;
                string ancestorPath = "";
                compareDir = new DirectoryInfo(path);
                parent = null;
                if (compareDir.Exists)
                {
                    // A hidden folder other than C:\ is replaced by its parent, or by Documents
                    // when it has none; parent stays null, so the replacement is later listed with
                    // its own subfolders instead of among its siblings.
                    if ((compareDir.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden && compareDir.FullName != "C:\\")
                    {
                        if (compareDir.Parent != null)
                        {
                            compareDir = compareDir.Parent;
                            path = compareDir.FullName;
                        }
                        else
                        {
                            path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                            compareDir = new DirectoryInfo(path);
                        }
                    }
                    else
                    {
                        parent = compareDir.Parent;
                    }
                    pathParts = path.Split(separator);
                }
                else
                {
                    path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    compareDir = new DirectoryInfo(path);
                    parent = compareDir.Parent;
                    pathParts = compareDir.ToString().Split(separator);
                    // A trailing backslash would leave an empty last part, which is dropped here
                    // so the last part is the folder name.
                    if (pathParts[pathParts.Length - 1] == "")
                    {
                        pathParts = pathParts.Where(val => val != "").ToArray();
                    }
                }
                for (i = 0; i < drives.Length; i++)
                {
                    DirectoryInfo dInfo = new DirectoryInfo(drives[i].Name);
                    if (dInfo.Exists)
                    {
                        // DriveInfo names end with a backslash, so "C:" from the split becomes
                        // "C:\" for the comparison; only that drive is expanded.
                        if (drives[i].Name == pathParts[0] + "\\")
                        {
                            for (j = 0; j < pathParts.Length; j++)
                            {
                                if (pathParts[j] == "")
                                {
                                    // Reassigning pathParts inside the loop shortens the array the
                                    // index walks over, so the element after an empty one is
                                    // skipped.
                                    pathParts = pathParts.Where(val => val != "").ToArray();
                                }
                                else if (pathParts[j] == compareDir.Name || pathParts[j] + "\\" == compareDir.Name)
                                {
                                    // A null parent means a drive root or a folder taken from the
                                    // hidden-folder branch: it is listed alone with its
                                    // subfolders, without siblings.
                                    if (parent == null)
                                    {
                                        DirectoryInfo[] tempDirs = compareDir.GetDirectories();
                                        if (tempDirs == null)
                                            continue;
                                        folderList.Add(compareDir.FullName + "|");

                                        for (k = 0; k < compareDir.GetDirectories().Length; k++)
                                        {
                                            DirectoryInfo[] dirs = compareDir.GetDirectories();
                                            folderList.Add(dirs[k].FullName);
                                        }
                                        folderList.Add("<>");
                                    }
                                    else
                                    {
                                        // Walks the parent's subfolders in the order
                                        // GetDirectories returns them; the current folder is
                                        // marked with "|" and its subfolders follow it before
                                        // "<>".
                                        for (g = 0; g < parent.GetDirectories().Length; g++)
                                        {
                                            if (parent.GetDirectories()[g].Name == compareDir.Name)
                                            {
                                                folderList.Add(parent.GetDirectories()[g].FullName + "|");

                                                for (k = 0; k < compareDir.GetDirectories().Length; k++)
                                                {
                                                    folderList.Add(compareDir.GetDirectories()[k].FullName);
                                                }
                                                folderList.Add("<>");
                                            }
                                            else
                                            {
                                                folderList.Add(parent.GetDirectories()[g].FullName);
                                            }
                                        }
                                    }
                                    // Closes the block for the current folder; it is added once
                                    // for each part that matches the folder name.
                                    folderList.Add("<end>");
                                }
                                else
                                {
                                    loop = 0;
                                    // Joins parts 0 to j with backslashes: for C:\Data\Reports, j
                                    // = 1 gives "C:\Data", listed as "C:\Data\|".
                                    for (; loop <= j; loop++)
                                    {
                                        if (ancestorPath != "")
                                        {
                                            ancestorPath = ancestorPath + separator + pathParts[loop];
                                        }
                                        else
                                        {
                                            ancestorPath = pathParts[loop];
                                        }

                                    }
                                    if (ancestorPath != "")
                                    {
                                        folderList.Add(ancestorPath + separator + "|");
                                    }
                                    // Reset so the next part builds its ancestor path from
                                    // scratch.
                                    ancestorPath = "";

                                }
                            }
                        }
                        else
                        {
                            // DriveInfo.ToString gives the drive name, such as "D:\".
                            folderList.Add(drives[i].ToString());
                        }


                    }

                }

                return folderList;
            }
            catch
            {
                // Any failure restarts from the Documents folder; if that also fails the list is
                // empty.
                if (path == Environment.GetFolderPath(Environment.SpecialFolder.Personal))
                {
                    return new List<string>();
                }
                return Helper.getServerPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            }
        }
        public static List<TreeNode> ListDirectory(string path)
        {
            TreeView directoryTreeView = new TreeView();
            // A missing folder falls back to the C:\ root.
            if (!Directory.Exists(path))
                path = "C:\\";
            // Create the object for the selected folder.
            Stack<TreeNode> stack = new Stack<TreeNode>();
            DirectoryInfo rootDirectoryInfo = new DirectoryInfo(path);
            // The node carries its DirectoryInfo in Tag, which the loop casts back.
            TreeNode root = new TreeNode(rootDirectoryInfo.Name) { Tag = rootDirectoryInfo };
            stack.Push(root);
            while (stack.Count > 0)
            {
                try
                {
                    TreeNode currentNode = stack.Pop();
                    DirectoryInfo directoryInfo = (DirectoryInfo)currentNode.Tag;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error reading list of dir: code218. " + ex.Message);

                }
            }
            directoryTreeView.Nodes.Add(root);
            TreeNodeCollection nodes = directoryTreeView.Nodes;
            // The nodes are copied into a plain list so callers get them without the TreeView that
            // held them.
            List<TreeNode> newNodes = new List<TreeNode>();
            foreach (TreeNode node in nodes)
            {
                newNodes.Add(node);
            }
            return newNodes;
        }
        /// <summary>
        /// ASCII encoding: characters outside 0 to 127 become '?' when encoding, and bytes above
        /// 127 decode to '?'.
        /// </summary>
        public static byte[] GetBytes(string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }
        public static string GetString(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }
        /// <summary>
        /// Reads the folder's access list, inherited rules included, as security identifiers, and
        /// returns true only when some rule allows write and none denies it; every rule counts
        /// whichever account it names, and null lists return false.
        /// </summary>
        public static bool CanWrite(string path)
        {
            var writeAllow = false;
            var writeDeny = false;
            var accessControlList = Directory.GetAccessControl(path);
            if (accessControlList == null)
                return false;
            var accessRules = accessControlList.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
            if (accessRules == null)
                return false;

            foreach (FileSystemAccessRule rule in accessRules)
            {
                // FileSystemRights.Write bundles several write bits and a rule counts only when it
                // holds all of them; one granting WriteData alone is skipped.
                if ((FileSystemRights.Write & rule.FileSystemRights) != FileSystemRights.Write)
                    continue;

                if (rule.AccessControlType == AccessControlType.Allow)
                    writeAllow = true;
                else if (rule.AccessControlType == AccessControlType.Deny)
                    writeDeny = true;
            }

            // Deny wins: one matching deny rule gives false even alongside allow rules.
            return writeAllow && !writeDeny;
        }
        /// <summary>
        /// Is the user able to write in a particular path
        /// </summary>
        /// <param name="path">the path in question</param>
        /// <returns></returns>
        public static bool HasAccessToWrite(String path)
        {
            try
            {
                // Probes by actually creating a new temporary file under a random name, so no file
                // already there is touched; DeleteOnClose removes it when the using block ends. Any
                // exception is read as "no write access".
                using (new FileStream(Path.Combine(path, Path.GetRandomFileName()), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Checks that the path exists and that the user can write in it
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool CheckSavePath(string path)
        {
            // Existence is checked first, so a missing folder returns false without a probe file
            // being attempted.
            if (Directory.Exists(path))
            {
                if (HasAccessToWrite(path))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Routes one result file by extension: .hl7 and .pit go to their parsers, .rtf and .txt
        /// are stored whole as a Message row, and other files are left in place. Contains, not
        /// equality, is used, so an extension such as ".hl7x" is also taken as HL7.
        /// </summary>
        public static void processDownloads(string fileName)
        {
            FileInfo fileInfo = new FileInfo(fileName);
            if (fileInfo.Extension.Contains(".hl7"))
            {
                // The parser does all its work in the constructor, reading, saving and then
                // deleting the file or moving it to Errors; the object itself is not kept.
                HL7Parser hl7Processor = new HL7Parser(fileInfo.FullName);
            }
            else if (fileInfo.Extension.Contains(".rtf") || fileInfo.Extension.Contains(".txt"))
            {
                try
                {
                    JallaLixEntities context = new JallaLixEntities(DBUtil.entityConnectionString);
                    string messageText = "";
                    StreamReader readMessage = new StreamReader(fileName);
                    messageText = readMessage.ReadToEnd();
                    readMessage.Close();
                    readMessage.Dispose();
                    Model.Message message = new Model.Message();
                    message.Filename = fileInfo.Name;
                    message.MessageText = messageText;
                    message.ReadFlag = "0";
                    message.DeleteFlag = "0";
                    message.ReceiveDate = DateTime.Now;
                    // Size is rounded whole kilobytes with Math.Round's default to-even rule: 2560
                    // bytes is 2.5 KB, stored as "2 KB".
                    double messageSize = Math.Round(ConvertBytesToKiloBytes(fileInfo.Length), 0);
                    message.Size = messageSize.ToString() + " KB";
                    context.Messages.AddObject(message);
                    context.SaveChanges();
                    context.Connection.Close();
                    // Deleted only after SaveChanges succeeds; any earlier failure lands in the
                    // catch, which moves the file to Errors instead.
                    File.Delete(fileName);

                    // Sent once per stored text file, as the parsers send it once per saved
                    // record.
                    EDI_Service.tcpServer.sendAll("1", "DownloadCount");

                }
                catch (Exception e)
                {
                    // ######################################
                    // ## If unable to process the messages, move it to the errors directory so it does not get processed by the file system watcher
                    // ## again which results in a loop every minute or so until the problem is fixed
                    // ## ####################################
                    string errorDirNameString = AppDomain.CurrentDomain.BaseDirectory + @"\Results\Errors\";
                    // check if results directory exist
                    if (!Directory.Exists(errorDirNameString))
                    {
                        Directory.CreateDirectory(errorDirNameString);
                    }
                    FileInfo originalFileInfo = new FileInfo(fileName);
                    if (!File.Exists(errorDirNameString + "\\" + fileInfo.Name))
                    {
                        // If a file of the same name is already in Errors, the new one is moved
                        // under a name that starts with the time, so both copies are kept.
                        fileInfo.MoveTo(errorDirNameString + "\\" + fileInfo.Name);
                    }
                    else
                    {
                        fileInfo.MoveTo(errorDirNameString + "\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + fileInfo.Name);
                    }

                    EventLoggingClass.LogMsg("Could not process message. " + originalFileInfo.Name + " has been moved into the errors directory: " + fileName + " : " + e.Message, "E", "S");
                    // Also clears the scan guard, which checkResultDirectory's finally clears
                    // again afterwards.
                    EDI_Service.ProcessMessage = false;
                }
            }
            else if (fileInfo.Extension.Contains(".pit"))
            {
                PITParser pitProcessor = new PITParser(fileInfo.FullName);
            }
        }

        /// <summary>
        /// Runs only when DBUtil.StorageOn is true and no scan is in progress: ProcessMessage is
        /// set for the duration, so a call arriving mid-scan returns at once without processing
        /// anything.
        /// </summary>
        public static void checkResultDirectory()
        {
            if (DBUtil.StorageOn)
            {
                if (EDI_Service.ProcessMessage)
                {
                    return;
                }
                EDI_Service.ProcessMessage = true;
                // The same Results folder ImportFilesFromSavePath copies into; it is created on
                // first use.
                string resultDirNameString = AppDomain.CurrentDomain.BaseDirectory + @"Results\";
                // check if results directory exist
                if (!Directory.Exists(resultDirNameString))
                {
                    Directory.CreateDirectory(resultDirNameString);
                }
                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(resultDirNameString);
                    // GetFiles lists only top-level files at this moment, so files already moved
                    // into the Errors subfolder are not picked up again, and files arriving during
                    // the loop wait for the next scan.
                    FileInfo[] filesIncoming = dirInfo.GetFiles();
                    foreach (FileInfo f in filesIncoming)
                    {
                        processDownloads(f.FullName);
                    }
                }
                finally
                {
                    // Cleared even when processDownloads throws outside its own handlers, so later
                    // scans still run.
                    EDI_Service.ProcessMessage = false;
                }
            }

        }
        //###################################
        //## method to convert size of a file to megabytes
        //## then return the value as double
        //###################################
        public static double ConvertBytesToMegabytes(long bytes)
        {
            // Divides in float: 3145728 bytes gives 3.0; float keeps about seven significant
            // digits before the value widens to double.
            return (bytes / 1024f) / 1024f;
        }
        //###################################
        //## method to convert size of a file to kilobytes
        //## then return the value as double
        //###################################
        public static double ConvertBytesToKiloBytes(long bytes)
        {
            // Float division as well: 5120 bytes gives 5.0; callers round the result.
            return (bytes / 1024f);
        }
        /// <summary>
        /// Copies everything under the broker's destinationDir setting into Results while holding
        /// resultScanLock. Any exception from the copy is swallowed, and because Copy stops at its
        /// first failure, files after that one are not copied on this call.
        /// </summary>
        public static void ImportFilesFromSavePath()
        {
            string resultDirNameString = AppDomain.CurrentDomain.BaseDirectory + @"Results\";
            string destinationDir = EDI_Service.broker.getConfigValue("destinationDir");

            try
            {

                lock (EDI_Service.resultScanLock)
                {
                    Copy(destinationDir, resultDirNameString);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Recursive copy: files first, then each subfolder into a same-named subfolder of the
        /// target, created as needed. File.Copy does not overwrite, so a file already present in
        /// the target throws; sources are left in place.
        /// </summary>
        public static void Copy(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            foreach (var file in Directory.GetFiles(sourceDir))
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)));

            foreach (var directory in Directory.GetDirectories(sourceDir))
                Copy(directory, Path.Combine(targetDir, Path.GetFileName(directory)));
        }

        public static bool checkPathExist(string path)
        {
            if (Directory.Exists(path))
                return true;
            else
                return false;
        }
    }
}
