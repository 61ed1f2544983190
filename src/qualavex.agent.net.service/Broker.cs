using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using qualavex.agent.net.service.logging;
using qualavex.agent.net.service.helper;
using qualavex.agent.net.service.config;
using qualavex.agent.net.service.dataAccess;
using System.Net.Security;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Threading;

/**
 * 0. This class is responsible for making any http post or get request.
 * 1. Fetching user credentials saved in the config file.
 * 2. Obtaining broker config..
 *
 */
namespace qualavex.agent.net.service
{
    public class Broker
    {
        private XDocument xmlDoc;

        public Broker()
        {
            xmlDoc = new XDocument();
            if (ConfigurationManager.AppSettings["siteCode"] == "" || ConfigurationManager.AppSettings["sSetup"] == "true")
            {
                //Service is deemed in setup mode, setupmode as opposed to communication blackout.
                //setup mode is set to true, then this is utlimately set to false in the 
                //saveCredentials method after confirmation from the server.
                //This facilitates the polling of siteCode and password until server is contacted and invalid
                //credentials are replaced with proper ones.
                ConfigClass.writeToAppConfig("sSetup", "true");
                ConfigClass.isSetup = true;

            }

            else
            {
                //Service is not in setup mode so it will pull credentials from the config, if password and siteCode corrext then ok, else set setup mode to true to poll for new ones.
                ConfigClass.isSetup = false;
                ConfigClass.siteCode = ConfigClass.DecodeFrom64(ConfigurationManager.AppSettings["siteCode"].ToString());
                ConfigClass.password = ConfigClass.DecodeFrom64(ConfigurationManager.AppSettings["password"].ToString());
                ConfigClass.proxyHost = ConfigurationManager.AppSettings["proxyHost"].ToString();
                ConfigClass.proxyPort = ConfigurationManager.AppSettings["proxyPort"].ToString();
                ConfigClass.proxyUser = ConfigClass.DecodeFrom64(ConfigurationManager.AppSettings["proxyUser"].ToString());
                ConfigClass.proxyPassword = ConfigClass.DecodeFrom64(ConfigurationManager.AppSettings["proxyPassword"].ToString());

                //Clean up for nice logfiles, trims last '/', if any, for concatenation
                if (ConfigClass.proxyHost != "" && ConfigClass.proxyHost.Substring(ConfigClass.proxyHost.Length - 1, 1) == "/")
                {
                    ConfigClass.proxyHost = ConfigClass.proxyHost.Substring(0, ConfigClass.proxyHost.Length - 1);
                }

                ConfigClass.GPGKeyId = EDI_Service.gpg.listSecretKeys(ConfigClass.siteCode);
                if (ConfigClass.GPGKeyId == "-1")
                {
                    Console.WriteLine("FATAL GPG Error: NO GPG Key was found, please regenerate.");
                    EventLoggingClass.LogMsg("GPG Error: NO GPG Key was found.", "E", "S");
                    EventLoggingClass.LogMsg("FATAL GPG Error: NO GPG Key was found, please regenerate.", "F", "S");
                }
                //End of GPG Key test.
            }
        }


        /* posts siteCode and password and attempts to get the XML config file
         * if the siteCode and password match. This is also used for checking credentials
         * which is called from Program once it detects that its not in a setup stage.
         */
        /// <summary>
        /// Gets the config portion and displays on the ui and saves the file internally as an global static string collection.
        /// Also determines if password and username are valid.
        /// </summary>
        /// <param name="setup"></param>
        /// <returns></returns>
        public Dictionary<string, string> getConfig(bool setup)
        {
            //use cached copy of config
            if (ConfigClass.brokerConfig != null && ConfigClass.isPasswordOKay && !setup)
            {
                ConfigClass.hasConfig = true;
                return ConfigClass.brokerConfig;
            }
            
            NameValueCollection formData = new NameValueCollection();
            formData["action"] = "site_config";
            formData["siteCode"] = ConfigClass.siteCode;
            formData["password"] = ConfigClass.password;
            formData["agentType"] = "su";
            formData["agentVersion"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            formData["version"] = "rel-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            formData["platform"] = Environment.OSVersion.ToString();
            


            //try getting a response from the server for config
            string result;
            Dictionary<string, string> config, nullConfig;
            try
            {
                result = responseData(formData, "POST");
                config = new Dictionary<string, string>();
                
                //create xml object to read result
                xmlDoc = XDocument.Parse(result);

                //load the values into result dictionary
                config.Add("siteCode", xmlDoc.Root.Element("config").Element("siteCode").Value);
                config.Add("keyId", xmlDoc.Root.Element("config").Element("keyId").Value);
                config.Add("surgeryName", xmlDoc.Root.Element("config").Element("surgeryName").Value);
                config.Add("firstName", xmlDoc.Root.Element("config").Element("firstName").Value);
                config.Add("lastName", xmlDoc.Root.Element("config").Element("lastName").Value);
                config.Add("address1", xmlDoc.Root.Element("config").Element("address1").Value);
                config.Add("address2", xmlDoc.Root.Element("config").Element("address2").Value);
                config.Add("suburb", xmlDoc.Root.Element("config").Element("suburb").Value);
                config.Add("postcode", xmlDoc.Root.Element("config").Element("postcode").Value);
                config.Add("state", xmlDoc.Root.Element("config").Element("state").Value);
                config.Add("phone", xmlDoc.Root.Element("config").Element("phone").Value);
                config.Add("adminEmail", xmlDoc.Root.Element("config").Element("adminEmail").Value);
                config.Add("statusReportWeekly", xmlDoc.Root.Element("config").Element("statusReportWeekly").Value);
                config.Add("downloadInterval", xmlDoc.Root.Element("config").Element("downloadInterval").Value);
                config.Add("destinationDir", xmlDoc.Root.Element("config").Element("destinationDir").Value);
                config.Add("notifyDownloadWithIcon", xmlDoc.Root.Element("config").Element("notifyDownloadWithIcon").Value);
                config.Add("notifyDownloadWithAlert", xmlDoc.Root.Element("config").Element("notifyDownloadWithAlert").Value);
                //Add proxy options
                config.Add("proxyHost", ConfigClass.proxyHost);
                config.Add("proxyPort", ConfigClass.proxyPort);
                if (ConfigClass.proxyHost == "")
                {
                    config.Add("directInternetAccess", "true");
                }
                else
                {
                    config.Add("directInternetAccess", "false");
                }
                ConfigClass.brokerConfig = config;
                ConfigClass.isPasswordOKay = true;
                if (!setup)
                {
                    ConfigClass.hasConfig = true;
                }
                    return config;
                
                

            }
            catch (Exception e)
            {
                Console.WriteLine("Caught exception posting url. siteCode or password may be incorrect. "+e.Message);
                nullConfig = new Dictionary<string, string>();
                nullConfig.Add("-1","-1");
                ConfigClass.isPasswordOKay = false;
                if (!setup) { EDI_Service.tcpServer.sendAll("Password Invalid.", "ServerError"); }
                ConfigClass.hasConfig = false;
                return nullConfig;
            }
        }

        /// <summary>
        /// Method that validates server certificates, accepting only those without policy errors.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns>true if the certificate is valid</returns>
        private bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        private static bool isInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        public string getConfigValue(string type)
        {
            try
            {
                return ConfigClass.brokerConfig[type].ToString();
            }
            catch (Exception e)
            {
                return "Unknown:Server maybe down refresh later.";
            }
        }

        //set locally and on broker (if broker parameter is true) the config type specified
        public void setConfigValue(string type, string sValue, bool saveToBroker)
        {
            try
            {
                ConfigClass.brokerConfig[type] = sValue;
                //if broker is set to false it gets saved when the refresh occurs
                if (saveToBroker) { saveBrokerConfig(); }
                //makes change to timer immediately so if failed saving will still apply
                
                //set interval timer if downloadInterval value changed
                if (type == "downloadInterval")
                {
                    int iValue = int.Parse(sValue);
                    if (iValue != -1)
                    {
                        EDI_Service.downloadTimer.SetInterval(iValue);
                        EDI_Service.downloadTimer.ResetTimer();
                    }
                    else
                    {
                        EDI_Service.downloadTimer.Stop();
                    }
                    //notify connected consoles
                    EDI_Service.tcpServer.sendAll(EDI_Service.broker.getConfig(false), "BroadCastSettings");
                }
            }
            catch (Exception e)
            {
                EventLoggingClass.LogMsg("Can't save config value: "+e.Message, "E","S");
                Console.WriteLine("Can't save config value. Check if config key exists. "+e.Message);
            }
        }

        /** 
         * This method saves EDIViewer's configuration to the broker.
         * We can decide to allow the user to select what he/she wants to save to the broker in the ui, for
         * now its an all in one config.
         * If the save is unsuccessful this function will just return false and have no effect on the current Broker configuration that has been cached
         */
        /// <summary>
        /// Saves configuration which has been cached to broker.
        /// </summary>
        /// <returns></returns>
        public bool saveBrokerConfig()
        {
            //if no internet, don't take resources
            if (ConfigClass.internetStatus) { }
            else { return false; }
            NameValueCollection nameValue = new NameValueCollection();
            //set static message for header
            nameValue["action"] = "site_config";
            nameValue["siteCode"] = ConfigClass.siteCode;
            nameValue["password"] = ConfigClass.password;
            nameValue["agentType"] = "su";
            nameValue["agentVersion"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            nameValue["version"] = "rel-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            nameValue["platform"] = Environment.OSVersion.ToString();

            foreach (KeyValuePair<string, string> entry in ConfigClass.brokerConfig)
            {
                //proxy settings are saved locally only
                if (entry.Key == "proxyHost") 
                {
                    Helper.writeToAppConfig("proxyHost", entry.Value); 
                    ConfigClass.proxyHost = entry.Value;
                }
                else if (entry.Key == "proxyPort") 
                {
                    Helper.writeToAppConfig("proxyPort", entry.Value); 
                    ConfigClass.proxyPort = entry.Value;
                }
                else { nameValue[entry.Key] = entry.Value; }
            }

            
            //get result
            string result = responseData(nameValue, "GET");
            
            //note proxy host and port diff count for the broker but needed locally
            if (result != "-1")
            {
                return true;
            }
            return false;
        }


        //CURRENT FORM COMMUNICATION - ListFiles
        /// <summary>
        /// Gets the result's listing from the broker used in its local cache at EDI_Service.Broker.
        /// </summary>
        /// <param name="optAction"></param>
        /// <returns></returns>
        public Dictionary<string, string> listFiles(string optAction="list")
        {
            //if no internet, don't take resources
            if (ConfigClass.internetStatus) { }
            else { return new Dictionary<string, string>() { { "-1", "-1" } }; }
            //post with = headers to  . Listfiles returns list of files
            //as XML then breaks that up into the dictionary
            NameValueCollection listForm = new NameValueCollection();
            //set static message for header
            listForm["action"] = optAction;
            listForm["siteCode"] = ConfigClass.siteCode;
            listForm["password"] = ConfigClass.password;
            listForm["agentType"] = "su";
            listForm["agentVersion"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            listForm["version"] = "rel-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            listForm["platform"] = Environment.OSVersion.ToString();
            

            //parse the XML result
            Dictionary<string, string> fileSummary = new Dictionary<string, string>();
            string result = responseData(listForm, "POST");
            // A failed request lists nothing, as when there is no internet.
            if (result == "-1") { return new Dictionary<string, string>() { { "-1", "-1" } }; }
            xmlDoc = XDocument.Parse(result);
            foreach (var file in xmlDoc.Descendants("file"))
            {
                Console.WriteLine("Name" + file);
                fileSummary.Add(file.Element("fileId").Value, file.Element("filename").Value);
            }
            return fileSummary;      
        }

       
        //CALCULATES MD5 FORM
        /// <summary>
        /// Checks MD5 of downloaded file vs what was posted from the form header.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public string CalculateMD5Hash(byte[] input)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                if (input != null)
                {
                    MD5 md5 = MD5.Create();
                    byte[] hash = md5.ComputeHash(input);

                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("X2"));
                    }
                }
                else
                {
                    Console.WriteLine("Check MD5 but input is null");
                    sb.Append("-1");
                    throw new System.ArgumentNullException("input is null");
                }
            }
            catch (Exception e)
            {
                EventLoggingClass.LogMsg("Error occurred at CalculateMD5: " + e.Message, "E", "S");
                Console.WriteLine("Error occurred at CalculateMD5: " + e.Message);
            }

            return sb.ToString().ToLower();
        }



        //CURRENT FORM COMMUNICATION
        /// <summary>
        /// Posting/Recieving data to/from broker.
        /// </summary>
        /// <param name="formData"></param>
        /// <param name="formType"></param>
        /// <returns></returns>
        public string responseData(NameValueCollection formData, string formType)
        {
            try
            {
                //HTTPS handler validating the server certificate
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);


                //setting up proxy for webclient
                WebClient request = new WebClient();
                if (ConfigClass.proxyHost != "" && ConfigClass.proxyPort != "")
                {
                    //setup proxy
                    int iPort = 0;
                    bool isNumeric = int.TryParse(ConfigClass.proxyPort, out iPort);
                    if (isNumeric)//the port field is an integer
                    {
                        WebProxy proxy = new WebProxy(ConfigClass.proxyHost, iPort);
                        proxy.Credentials = string.IsNullOrEmpty(ConfigClass.proxyUser) ? CredentialCache.DefaultCredentials : new NetworkCredential(ConfigClass.proxyUser, ConfigClass.proxyPassword);
                        request.Proxy = proxy;
                    }
                }
                //UploadValues returns the response in byte[] format.
                //use encoding if you want results instead in string format.

                byte[] responseBytes = null;
                string result = "";

                if (formType.Equals("POST"))
                {
                    responseBytes = request.UploadValues(ConfigClass.downloadUrl, formType, formData);
                    result = Encoding.UTF8.GetString(responseBytes);
                }
                else
                {
                    string url = "?";
                    foreach (string key in formData)
                    {
                        url += (Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(formData[key]) + "&");
                    }
                    url = ConfigClass.downloadUrl + url;
                    //return address of download file
                    responseBytes = request.DownloadData(new Uri(url));

                    //miliseconds
                    while (request.IsBusy) { Thread.Sleep(1000); }

                    //if action is an ack to the broker retunr ok
                    if (formData["action"] == "ack")
                    {
                        return "1";
                    }
                    else if (formData["action"] == "site_config")
                    {
                        if (responseBytes == null)
                        {
                            return "-1";
                        }
                        else
                        {
                            //check for errors return
                            string responseString = ByteArrayToString(responseBytes);
                        }
                        return "1";
                    }

                    //check md5 before going any further GENERAL INTEGRITY CHECK only makes sense in file downloads
                    string proposedMD5 = request.ResponseHeaders["MD5"];
                    string actualMD5 = CalculateMD5Hash(responseBytes);
                    if (proposedMD5.Equals(actualMD5))
                    {
                        Console.WriteLine("Got document \"" + formData["filename"] + "\" from Example Labs: " + (responseBytes.Length) + " bytes received");
                    }
                    else
                    {
                        Console.WriteLine("Mismatch MD5 file is corrupted!");
                        EventLoggingClass.LogMsg("MD5 Error: MD5 file appears corrupted. Try downloading again. ClientMD5: " + (proposedMD5) + " ,serverMD5: " + (actualMD5), "E", "S");
                        return "-1";
                    }

                    

                    //Save Format to ".gpg": /Results/fileName.gpg
                    //Decrypt Format: /Results/fileName

                    string resultDir = System.AppDomain.CurrentDomain.BaseDirectory + "Results\\";
                    string resultFilename = resultDir + formData["filename"] + ".gpg";
                    if (!isInsideFolder(resultDir, resultFilename) || !isInsideFolder(resultDir, resultDir + formData["filename"]))
                    {
                        EventLoggingClass.LogMsg("Invalid file name: " + formData["filename"], "E", "S");
                        Console.WriteLine("Invalid file name received from broker.");
                        return "-1";
                    }
                    //save a .gpg file to disk
                    if (System.IO.Directory.Exists(resultDir))
                    {
                        if (responseBytes != null)
                        {
                            System.IO.FileStream writeResponseFile = new System.IO.FileStream(resultFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                            writeResponseFile.Write(responseBytes, 0, responseBytes.Length);
                            writeResponseFile.Close();
                            EventLoggingClass.LogMsg("Downloaded file: " + formData["filename"], "I", "S");
                        }
                        else
                        {
                            EventLoggingClass.LogMsg("Error downloading file: " + formData["filename"]+", try downloading again.", "E", "S");
                            EDI_Service.tcpServer.sendAll("Error downloading file: " + formData["filename"] + ", try downloading again.", "DownloadError");
                            Console.WriteLine("Error downloading file. Problem occurred from responseBytes download stream.");
                        }
                        

                        //now try to decrypt result to e.g. E63213.xls. On error try downloading again.
                        bool decryptStatus;
                        decryptStatus = EDI_Service.gpg.decryptFile(resultFilename);
                        if (!decryptStatus)
                        {
                            EventLoggingClass.LogMsg("Error decrpypting file: " + formData["filename"], "E", "S");
                            EDI_Service.tcpServer.sendAll("Error decrypting file: " + formData["filename"], "DownloadError");
                            Console.WriteLine("Error decrypting file. Problem occurred from responseBytes decryption -1.");
                            return "-1";
                        }
                    }
                    else//create directory then save .gpg then decrypt
                    {
                        System.IO.Directory.CreateDirectory(resultDir);
                        System.IO.FileStream writeResponseFile = new System.IO.FileStream(resultFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                        writeResponseFile.Write(responseBytes, 0, responseBytes.Length);
                        writeResponseFile.Close();
                        EventLoggingClass.LogMsg("Downloaded file: " + formData["filename"], "I", "S");
                        bool decryptStatus;
                        decryptStatus = EDI_Service.gpg.decryptFile(resultFilename);
                        if (!decryptStatus)
                        {
                            EventLoggingClass.LogMsg("Error decrpypting file: " + formData["filename"], "E", "S");
                            Console.WriteLine("Error decrypting file. Problem occurred from responseBytes decryption -2.");
                            return "-1";//quit
                        }
                    }

                    //now take the extracted file and copy it to the destination directory,
                    //creating the directory if it doesn't exist.

                    string destination = getConfigValue("destinationDir");
                    if (destination.Substring(destination.Length - 1) != "\\")
                    {
                        destination+= "\\";
                    }
                    if (!isInsideFolder(destination, destination + formData["fileName"]))
                    {
                        EventLoggingClass.LogMsg("Invalid file name: " + formData["fileName"], "E", "S");
                        Console.WriteLine("Invalid file name received from broker.");
                        return "-1";
                    }
                    if (System.IO.Directory.Exists(destination))
                    {
                        //To middleware path + decryptedfileName
                        System.IO.File.Copy(resultDir + formData["fileName"], destination + formData["fileName"], true);
                    }
                    else
                    {
                        System.IO.Directory.CreateDirectory(destination);
                        System.IO.File.Copy(resultDir + formData["fileName"], destination + formData["fileName"], true);
                    }

                    if (DBUtil.StorageOn)
                    {
                        Helper.checkResultDirectory();
                    }
                    else
                    {
                        //send a messages to the gui to display count and alert 
                        EDI_Service.tcpServer.sendAll("1", "DownloadCount");
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine("Form post exception error: " + e.Message);
                EventLoggingClass.LogMsg("SERVER GET/POST Form Error: " + e.StackTrace.ToString(), "E", "S");
                EDI_Service.tcpServer.sendAll("Broker Error: " + formData["filename"] + e.StackTrace.ToString(), "DownloadError");
                return "-1";
            }
        }

        //CURRENT FORM COMMUNICATION - DownloadFile
        /// <summary>
        /// Master download function where 'list' is called downloading all available results on the broker.
        /// </summary>
        /// <returns></returns>
        public bool downloadResultFiles()
        {
            try
            {
                Dictionary<string, string> fileSummary = EDI_Service.broker.listFiles("list");

                NameValueCollection downloadForm = new NameValueCollection();
                NameValueCollection ackForm = new NameValueCollection();
                string result;
                //set static message for header
                downloadForm["action"] = "download_file";
                downloadForm["siteCode"] = ConfigClass.siteCode;
                downloadForm["password"] = ConfigClass.password;
                downloadForm["agentType"] = "su";
                downloadForm["agentVersion"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                downloadForm["version"] = "rel-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                downloadForm["platform"] = Environment.OSVersion.ToString();
                downloadForm["keyId"] = getConfigValue("keyId");

                ackForm["action"] = "ack";
                ackForm["siteCode"] = ConfigClass.siteCode;
                ackForm["password"] = ConfigClass.password;
                ackForm["agentType"] = "su";
                ackForm["agentVersion"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                ackForm["version"] = "rel-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                ackForm["platform"] = Environment.OSVersion.ToString();
                ackForm["keyId"] = getConfigValue("keyId");
                foreach (KeyValuePair<string, string> entry in fileSummary)
                {
                    //set fileId
                    downloadForm["fileId"] = entry.Key;
                    ackForm["fileId"] = entry.Key;
                    string filename = entry.Value;
                    if (Path.GetExtension(filename).Equals(".gpg"))//remove gpg extension for output file if it exists from the broker download.
                    {
                        //trim last four chars..
                        filename = filename.Substring(0, filename.Length - 4);
                        downloadForm["filename"] = filename;
                        ackForm["filename"] = filename;
                    }
                    else
                    {
                        downloadForm["filename"] = filename;
                        ackForm["filename"] = filename;
                    }
                    
                    lock (EDI_Service.resultScanLock)
                    {
                        result = responseData(downloadForm, "GET");
                    }
                    //new notify the tcp listener on the ui.
                    if (result != "-1")
                    {
                        EDI_Service.tcpServer.sendAll(entry.Value, "FileDownloaded");

                        //successfully downloaded broker file we need to now send the acknowledge message to archive and delete the file.
                        responseData(ackForm, "GET");
                        Console.WriteLine("Deleted file off broker: " + ackForm["filename"].ToString());
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error occurred at Broker.downloadFiles: " + e.StackTrace.ToString());

                EventLoggingClass.LogMsg("Error occurred at Broker.downloadFiles: " + e.StackTrace.ToString(), "E", "S");

                return false;
            }
        }

        //download a single result based on its filename + fileid. Called from FirstTimeSetup typically.
        public bool downloadResultFile(string filename, string fileId, string optAction = "download_file")
        {
            try
            {
                NameValueCollection downloadForm = new NameValueCollection();
                string result;
                //set static message for header
                downloadForm["action"] = optAction;
                downloadForm["siteCode"] = ConfigClass.siteCode;
                downloadForm["password"] = ConfigClass.password;
                downloadForm["agentType"] = "su";
                downloadForm["agentVersion"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                downloadForm["version"] = "rel-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                downloadForm["platform"] = Environment.OSVersion.ToString();
                downloadForm["keyId"] = getConfigValue("keyId");
                downloadForm["fileId"] = fileId;
                downloadForm["filename"] = filename;
                if (Path.GetExtension(filename).Equals(".gpg"))//remove gpg extension for output file if it exists from the broker download.
                {
                    //trim last four chars..
                    filename = filename.Substring(0, filename.Length - 4);
                    downloadForm["filename"] = filename;
                }
                else
                {
                    downloadForm["filename"] = filename;
                }
                //update the form status.
                lock (EDI_Service.resultScanLock)
                {
                    result = responseData(downloadForm, "GET");
                }
                //we want to delete the file off the server to save bytes and never download again.
                if (result != "-1")
                {
                        //successfully downloaded broker file we now send the acknowledge message to archive and delete the file.
                    downloadForm["action"] = "ack";
                        responseData(downloadForm, "GET");
                        Console.WriteLine("Deleted file off broker: " + downloadForm["filename"].ToString());
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error occurred at Broker.downloadFile(s,s): " + e.Message);
                EventLoggingClass.LogMsg("Error occurred at Broker.downloadFile: " + e.Message, "E", "S");
                return false;
            }
        }

        /// <summary>
        /// Method to send the logfile to the central server.
        /// </summary>
        /// <param name="file">Name of file being sent.</param>
        /// <returns></returns>
        public bool sendLog(string file)
        {
            //if no internet, don't take resources
            if (ConfigClass.internetStatus) { }
            else { return false; }

            string fileContents = EventLoggingClass.readLog(file);

            //file could be busy or time it takes to log but not yet saved etc
            if (fileContents.Contains("Can't read log") || fileContents == "")
            {
                return false;
            }
            //post msg here
            NameValueCollection nameValue = new NameValueCollection();
            nameValue["action"] = "send_log";
            nameValue["siteCode"] = ConfigClass.siteCode;
            nameValue["password"] = ConfigClass.password;
            nameValue["agentType"] = "su";
            nameValue["agentVersion"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            nameValue["version"] = "rel-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            nameValue["platform"] = Environment.OSVersion.ToString();
            nameValue["data"] = fileContents;
            nameValue["fileMd5"] = CalculateMD5Hash(GetBytes(fileContents));
            string result = responseData(nameValue, "POST");
            return result != "-1";
        }


        /// <summary>
        ///  Saves user credentials to the config file and protects it by storing it base64 encoded
        /// </summary>
        /// <param name="siteCode"></param>
        /// <param name="password"></param>
        public void saveCredentials(string siteCode, string password)
        {
            ConfigClass.siteCode = siteCode;
            ConfigClass.password = password;
            Helper.writeToAppConfig("siteCode", ConfigClass.EncodeTo64(siteCode));
            Helper.writeToAppConfig("password", ConfigClass.EncodeTo64(password));
        }

        /// <summary>
        ///  Converts a database value in a byte array format as a UTF8 encoded string.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>string</returns>
        public string ByteArrayToString(byte[] input)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string output = encoding.GetString(input);
            return output;
        }

       
        /// <summary>
        /// Gets a Byte sequence from an input string.
        /// </summary>
        /// <param name="str"></param>
        /// <returns>byte[] array</returns>
        public byte[] GetBytes(string str)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] bytes = encoding.GetBytes(str);
            return bytes;
        }

        /// <summary>
        /// Sends the public key to the central server.
        /// </summary>
        /// <returns>returns bool to validate it was sent was sent succesfully to the server.</returns>
        public bool sendPublicKey()
        {
            //send public key
            string fileContents = EDI_Service.gpg.getPubKey(ConfigClass.siteCode);

            //file could be busy or time it takes to log but not yet saved etc
            if (fileContents.Contains("failed"))
            {
                return false;
            }
            //KEYID
            string keyId = EDI_Service.gpg.listSecretKeys(ConfigClass.siteCode);
            if (keyId == "-1")
            {
                return false;
            }

            //post msg here
            NameValueCollection nameValue = new NameValueCollection();
            nameValue["action"] = "send_key";
            nameValue["siteCode"] = ConfigClass.siteCode;
            nameValue["password"] = ConfigClass.password;
            nameValue["keyId"] = keyId;
            nameValue["data"] = fileContents;
            nameValue["fileMd5"] = CalculateMD5Hash(GetBytes(fileContents));
            nameValue["agentType"] = "su";
            nameValue["agentVersion"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            nameValue["version"] = "rel-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            nameValue["platform"] = Environment.OSVersion.ToString();
            string result = responseData(nameValue, "POST");
            if (result != "-1")
            {
                return true;
            }
            EventLoggingClass.LogMsg("Failed to send public key", "E", "S");
            return false;
        }

        
        /// <summary>
        /// Test function that downloads the first test file listed on the server.
        /// </summary>
        /// <returns></returns>
        public bool downloadFileTest()
        {
            if (ConfigClass.internetStatus)
            {
                Dictionary<string, string> fileSummary = listFiles("list_test");
                foreach (KeyValuePair<string, string> entry in fileSummary)
                {
                    if (fileSummary.ContainsKey("-1")) { return false; }
                    return downloadResultFile(entry.Value.ToString(), entry.Key.ToString(), "download_file_test");
                }
            }
            return true;
        }
    }
}
