/*
 * Runs a TCP endpoint through which local clients query and change the agent's settings, logs, key
 * pair, downloads and stored results and messages. Each text message must be a JSON object with
 * "id", "type" and "data" keys. Client_MessageReceived switches on "type" and either changes
 * shared state itself or calls a handler. Most handlers reply to the sender with a JSON object
 * that echoes the request id and type. Only clients that have sent "[ACK]" are kept in clientList,
 * and only they receive the sendAll broadcasts. The constructor builds the listener and wires its
 * events, but nothing is accepted until startServer is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using qualavex.agent.net.service.logging;
using qualavex.agent.net.service.config;
using qualavex.agent.net.service.helper;
using qualavex.agent.net.service.dataAccess;



namespace qualavex.agent.net.tcpserver
{
    /// <summary>
    /// Owns one listener and the set of acknowledged clients. Every request handler shares the same
    /// static state in ConfigClass, DBUtil and EDI_Service, so a change made by one client is seen
    /// by all the others.
    /// </summary>
    public class TCPServer
    {
        /// <summary>
        /// Created in the constructor and never replaced, so startServer and stopServer always act
        /// on the same listener.
        /// </summary>
        private qualavex.agent.net.Communication.Scs.Server.IScsServer server = null;
        // Clients connect, leave and are sent to from different threads.
        private ConcurrentDictionary<string, object> clientList = null;

        /// <summary>
        /// Sets up the listener on the configured port and subscribes to its connect and disconnect
        /// events; it does not start listening.
        /// </summary>
        public TCPServer()
        {
            int port = 0;
            try
            {
                // A missing "TCPConnectPort" key makes ToString throw on null. Text such as "abc"
                // makes int.Parse throw, and so does a value beyond int range. The catch below
                // handles all three. The value is not range-checked here, so "70000" parses
                // without error.
                port = int.Parse(ConfigurationManager.AppSettings["TCPConnectPort"].ToString());
            }
            catch (Exception ex)
            {
                // Logged with level "E" before the fallback, so a bad setting is recorded but does
                // not stop construction. For example, "abc" is logged and the server then uses
                // port 62500.
                EventLoggingClass.LogMsg("Error parsing port no from app.config " + ex.Message, "E", "S");
                port = 62500;
            }

            // Only the endpoint is built here. Clients cannot connect until startServer calls
            // Start on this object.
            server = qualavex.agent.net.Communication.Scs.Server.ScsServerFactory.CreateServer(new qualavex.agent.net.Communication.Scs.Communication.EndPoints.Tcp.ScsTcpEndPoint(port));
            server.ClientConnected += new EventHandler<qualavex.agent.net.Communication.Scs.Server.ServerClientEventArgs>(Server_ClientConnected);
            server.ClientDisconnected += new EventHandler<qualavex.agent.net.Communication.Scs.Server.ServerClientEventArgs>(Server_ClientDisconnected);
            clientList = new ConcurrentDictionary<string, object>();
        }

        /// <summary>
        /// A newly connected client is not added to clientList at this point. It can already send
        /// requests and get direct replies, but it receives no sendAll broadcasts until it sends an
        /// "[ACK]" message.
        /// </summary>
        void Server_ClientConnected(object sender, qualavex.agent.net.Communication.Scs.Server.ServerClientEventArgs e)
        {
            Console.WriteLine("A new client is connected. Client Id = " + e.Client.ClientId);
            // Every client gets the same handler. Inside the handler the client is recovered from
            // the sender argument, so no per-client state is kept here.
            e.Client.MessageReceived += new EventHandler<qualavex.agent.net.Communication.Scs.Communication.Messages.MessageEventArgs>(Client_MessageReceived);
        }

        /// <summary>
        /// Removes the client's broadcast registration so sendAll stops addressing it.
        /// </summary>
        private void Server_ClientDisconnected(object sender, qualavex.agent.net.Communication.Scs.Server.ServerClientEventArgs e)
        {
            Console.WriteLine("A client is disconnected! Client Id = " + e.Client.ClientId);
            // A client that never sent "[ACK]" has no entry, so nothing is removed for it.
            // TryRemove returns false without throwing if another thread removed the key first.
            if (clientList.ContainsKey(e.Client.ClientId.ToString()))
            {
                object removed;
                clientList.TryRemove(e.Client.ClientId.ToString(), out removed);
            }
        }

        /// <summary>
        /// Runs once for each incoming message. The try below only covers parsing the message. A
        /// handler that throws, for example on int.Parse of a non-numeric "data", lets the
        /// exception leave this method.
        /// </summary>
        private void Client_MessageReceived(object sender, qualavex.agent.net.Communication.Scs.Communication.Messages.MessageEventArgs e)
        {
            // Messages that are not text, such as binary ones, are dropped with no reply and no
            // log entry.
            qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage message = e.Message as qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage;
            if (message == null)
            {
                return;
            }

            // The sender is the connection that raised the event. Handlers reply through it, and
            // "[ACK]" stores it in clientList.
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            Console.WriteLine("Client sent a message (Cliend Id = " + client.ClientId + ")");

            Dictionary<string, object> receivedObj = new Dictionary<string, object>();
            try
            {
               
                // Newtonsoft turns a nested JSON object into a JObject and a number into a long.
                // That is why handlers later call ToString on "data" and deserialize it again.
                // Message text "null" deserializes to null, and the ContainsKey call below then
                // throws into the same catch.
                receivedObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(message.Text);

                // All three keys must be present even when a type never reads "data". For example,
                // {"id":1,"type":"Setup"} lacks "data" and is discarded with no reply.
                if (!receivedObj.ContainsKey("id") || !receivedObj.ContainsKey("type") || !receivedObj.ContainsKey("data"))
                {
                    throw new Exception("Error parsing json object");
                }
            }
            catch (Exception ex)
            {
               
                // Malformed JSON, a null result and missing keys all end here. Only the console
                // output records them, and the client gets no answer.
                Console.WriteLine("[Client]::Contains no key. Discard invalid message (bad format) " + ex.Message);
                return;
            }

            // Matching is exact and case-sensitive. "setup" falls through to default and is
            // ignored without a reply.
            switch (receivedObj["type"].ToString())
            {
                // Uses the indexer rather than TryAdd, so repeated "[ACK]"s from one client
                // overwrite its entry instead of failing. No reply is sent.
                case "[ACK]":
                    clientList[client.ClientId.ToString()] = sender;
                    break;

                // Replies directly with the current ConfigClass.isSetup flag. The flag is
                // serialized as a JSON boolean, not as text.
                case "Setup":
                    var objSetUp = new Dictionary<string, object>();
                    objSetUp.Add("id", receivedObj["id"].ToString());
                    objSetUp.Add("type", "Setup");
                    objSetUp.Add("data", ConfigClass.isSetup);
                    // The request id, not the incoming MessageId, is passed as the second
                    // constructor argument of the reply.
                    client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(objSetUp), receivedObj["id"].ToString()));
                    break;
                
                case "GetConfig":
                    // Delegating handlers get the sending client, the request id, the raw "data"
                    // value and the incoming MessageId, and they build their own reply.
                    this.GetConfig(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;
                case "DownloadFiles":
                    this.DownloadFiles(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;
                case "CheckInternet":
                    this.checkInternetServerStatus(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;

                case "HasConfig":
                    var objHasConfig = new Dictionary<string, object>();
                    objHasConfig.Add("id", receivedObj["id"].ToString());
                    objHasConfig.Add("type", "HasConfig");
                    objHasConfig.Add("data", ConfigClass.hasConfig);
                    client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(objHasConfig), receivedObj["id"].ToString()));
                    break;
                case "GetConfigKeyValue":
                    this.getConfigKeyValue(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;
                case "SetConfigKeyValue":
                    // Calling ToString on "data" gives JSON text in both accepted shapes. A nested
                    // object yields its JSON and a JSON-encoded string yields itself, so {"a":"1"}
                    // and "{\"a\":\"1\"}" behave the same. The result is already a
                    // Dictionary<string,string>, which the cast inside setConfigKeyValue needs.
                    this.setConfigKeyValue(sender, receivedObj["id"].ToString(), JsonConvert.DeserializeObject<Dictionary<string, string>>(receivedObj["data"].ToString()), message.MessageId);
                    break;
                case "SaveConfig":
                    // The payload is parsed here, so SaveConfig requests must carry a JSON object
                    // in "data". A non-object makes DeserializeObject throw before SaveConfig is
                    // called.
                    this.SaveConfig(sender, receivedObj["id"].ToString(), JsonConvert.DeserializeObject<Dictionary<string, object>>(receivedObj["data"].ToString()), message.MessageId);
                    break;
                case "GetListOfFiles":
                    this.getListOfFiles(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;
                case "LogMsg":
                    // Parsed as Dictionary<string,object> to match the cast in logMsg. Its values
                    // can therefore be strings, numbers or nested JObjects, and logMsg turns each
                    // into text.
                    this.logMsg(sender, receivedObj["id"].ToString(), JsonConvert.DeserializeObject<Dictionary<string, object>>(receivedObj["data"].ToString()), message.MessageId);
                    break;
                case "GetListOfDirectories":
                    this.getListOfDirectories(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;
                case "GetLog":
                    this.getLog(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;
                case "GetLogLists":
                    this.getLogLists(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;
                case "DeleteLog":
                    this.deleteLog(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;
                case "SendLog":
                    this.sendLog(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;
                case "SavePathOK":
                    this.checkSavePath(sender, receivedObj["id"].ToString(), receivedObj["data"], message.MessageId);
                    break;
                case "SaveCredentials":
                    // The object must hold "siteCode", "password", "proxyHost" and "proxyPort".
                    // saveCredentials indexes all four keys directly.
                    this.saveCredentials(sender, receivedObj["id"].ToString(), JsonConvert.DeserializeObject<Dictionary<string, string>>(receivedObj["data"].ToString()), message.MessageId);
                    break;
                // Ends setup mode in memory first, then persists it. No reply is sent, so the
                // client cannot tell whether the write succeeded.
                case "FinishSetup":
                    ConfigClass.hasConfig = true;
                    ConfigClass.isSetup = false;
                    // The key name is used exactly as it stands. Any code that reads the setup
                    // flag back must use the same "sSetup" string.
                    Helper.writeToAppConfig("sSetup", "false");
                    break;
                case "GenerateKeyPair":
                    // From here on, handlers receive "data" already converted to text. For a
                    // nested object that text is its JSON.
                    this.generateKeyPair(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "SendPublicKey":
                    this.sendPublicKey(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetResultText":
                    this.getResultText(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetMessageText":
                    this.getMessageText(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetAllResultsByPatient":
                    this.getAllResultsByPatient(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetAllDeletedMessages":
                    this.getAllDeletedMessages(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetAllMessages":
                    this.getAllMessages(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetMessageCount":
                    this.getMessageCount(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetTotalCount":
                    this.getTotalCount(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "MarkResultAsRead":
                    // The eight Mark cases parse "data" as a record number and update DBUtil
                    // directly. They send no reply. A value like "12" works, while "12a" throws
                    // out of the message handler.
                    qualavex.agent.net.service.dataAccess.DBUtil.markResultAsRead(int.Parse(receivedObj["data"].ToString()));
                    break;
                case "MarkMessageAsRead":
                    qualavex.agent.net.service.dataAccess.DBUtil.markMessageAsRead(int.Parse(receivedObj["data"].ToString()));
                    break;
                case "MarkResultAsDeleted":
                    qualavex.agent.net.service.dataAccess.DBUtil.markResultAsDeleted(int.Parse(receivedObj["data"].ToString()));
                    break;
                case "MarkMessageAsDeleted":
                    qualavex.agent.net.service.dataAccess.DBUtil.markMessageAsDeleted(int.Parse(receivedObj["data"].ToString()));
                    break;
                case "MarkResultAsUnDeleted":
                    qualavex.agent.net.service.dataAccess.DBUtil.markResultAsUnDeleted(int.Parse(receivedObj["data"].ToString()));
                    break;
                case "MarkMessageAsUnDeleted":
                    qualavex.agent.net.service.dataAccess.DBUtil.markMessageAsUnDeleted(int.Parse(receivedObj["data"].ToString()));
                    break;
                case "MarkResultAsUnRead":
                    qualavex.agent.net.service.dataAccess.DBUtil.markResultAsUnRead(int.Parse(receivedObj["data"].ToString()));
                    break;
                case "MarkMessageAsUnRead":
                    qualavex.agent.net.service.dataAccess.DBUtil.markMessageAsUnRead(int.Parse(receivedObj["data"].ToString()));
                    break;
                case "GetAllSearchMessages":
                    this.getAllSearchMessages(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                // Changes a shared setting for every client at once. It is not written to app
                // config here, and no reply is sent.
                case "MaxDisplay":
                    ConfigClass.maxDisplay = int.Parse(receivedObj["data"].ToString());
                    break;
                case "GetPageCount":
                    this.getPageCount(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetSearchPageCount":
                    this.getSearchPageCount(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetTotalResults":
                    // The three GetTotal types share one method, which picks the DBUtil count and
                    // the reply type from this keyword.
                    this.getTotalNumbers(sender, receivedObj["id"].ToString(), "Results");
                    break;
                case "GetTotalPatients":
                    this.getTotalNumbers(sender, receivedObj["id"].ToString(), "Patients");
                    break;
                case "GetTotalMessages":
                    this.getTotalNumbers(sender, receivedObj["id"].ToString(), "Messages");
                    break;
                case "GetDBStorage":
                    this.getDBStorage(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetDBStorageLimit":
                    this.getDBStorageLimit(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetDBDaysToKeep":
                    this.getDBDaysToKeep(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetStorageOn":
                    this.getStorageOn(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "BackupDatabase":
                    this.backup(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "GetGPGKeyId":
                    this.getGpgKeyId(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "CheckPassword":
                    this.checkPassword(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "SaveDBSettings":
                    // The format is "flag|days". For example, "true|30" turns storage on, sets
                    // DaysToKeepResults to 30 and persists both. "false" alone is enough to turn
                    // storage off.
                    string[] saveSettings = receivedObj["data"].ToString().Split('|');
                    bool storage = bool.Parse(saveSettings[0]);
                    // bool.Parse ignores case, so "True" and "true" both work. Text such as "yes"
                    // throws before any setting changes.
                    if (storage)
                    {
                        DBUtil.StorageOn = true;
                        Helper.writeToAppConfig("Storage", "true");

                        // With storage on, a second field is required. "true" alone fails here
                        // after Storage has already been set and persisted as true. A non-numeric
                        // day count fails the same way, leaving storage on and the old day count
                        // in place.
                        DBUtil.DaysToKeepResults = int.Parse(saveSettings[1]);
                        Helper.writeToAppConfig("DaysToKeepResults", saveSettings[1]);
                    }
                    else
                    {
                        // The off branch leaves DaysToKeepResults as it was, so switching storage
                        // back on later must send a day count again.
                        DBUtil.StorageOn = false;
                        Helper.writeToAppConfig("Storage", "false");
                    }
                    break;

                case "ImportFiles":
                    // Runs the import on this message's thread and sends no reply.
                    Helper.ImportFilesFromSavePath();
                    break;
                case "CheckPathExist":
                    // Replies directly. The result is sent as the text "True" or "False", unlike
                    // Setup and HasConfig, which send JSON booleans.
                    bool CheckFolder = Helper.checkPathExist(receivedObj["data"].ToString());
                    var objCheckFolder = new Dictionary<string, object>();
                    objCheckFolder.Add("id", receivedObj["id"].ToString());
                    objCheckFolder.Add("type", "CheckPathExist");
                    objCheckFolder.Add("data", CheckFolder.ToString());
                    client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(objCheckFolder), receivedObj["id"].ToString()));
                    break;
                case "DownloadTestFile":
                    this.DownloadTestFile(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                case "BroadcastSettings":
                    // Pushes the broker config to every acknowledged client, not only to the
                    // sender.
                    BroadcastConfig(sender, receivedObj["id"].ToString(), receivedObj["data"].ToString(), message.MessageId);
                    break;
                // Unknown types are ignored with no reply and no log entry.
                default:
                    break;
            }
        }

        /// <summary>
        /// Stops the listener created in the constructor. clientList is not cleared here; entries
        /// go only through the disconnect handler.
        /// </summary>
        internal void stopServer()
        {
            server.Stop();
            Console.WriteLine("TCP Server is stopped successfully ...");
        }

        /// <summary>
        /// Must run after construction before any client can connect.
        /// </summary>
        internal void startServer()
        {
            server.Start();
            Console.WriteLine("TCP Server is started successfully ...");
        }


        /// <summary>
        /// sending message to all the connected clients
        /// </summary>
        /// <param name="textMessage"></param>
        public void sendAll(string textMessage, string type)
        {
            // The id is the current tick count rather than a request id, so a receiving client
            // cannot match a broadcast to any request it made.
            var text = JsonConvert.SerializeObject(new Dictionary<string, object>
			{
				{"id", DateTime.Now.Ticks},
				{"type", type},
				{"data", textMessage}
			})
            ;

            // Built and serialized once, then the same message object is sent to each acknowledged
            // client.
            qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage message = new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(text);

            // Enumerating a ConcurrentDictionary does not throw when other threads add or remove
            // entries. A client that acknowledges or disconnects during the loop may or may not be
            // sent the message.
            foreach (KeyValuePair<string, object> entry in clientList)
            {
                var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)entry.Value;
                client.SendMessage(message);
            }
        }

        /// <summary>
        /// sending a dictionary to all the connected clients
        /// </summary>
        /// <param name="dict"></param>
        public void sendAll(Dictionary<string, string> dict, string type)
        {
            // Same as the text overload, except that "data" is serialized as a nested JSON object
            // of string pairs, not as one string.
            var text = JsonConvert.SerializeObject(new Dictionary<string, object>
			{
				{"id", DateTime.Now.Ticks},
				{"type", type},
				{"data", dict}
			})
            ;

            // A single message instance is shared by all the clients in the loop below.
            qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage message = new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(text);

            foreach (KeyValuePair<string, object> entry in clientList)
            {
                var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)entry.Value;
                client.SendMessage(message);
            }
        }

        /// <summary>
        /// Getting broker config from the server then send it to the client
        /// </summary>
        /// <param name="sender"></param>
        private void GetConfig(object sender, string requestID, object data, string messageId)
        {
            // Replies to the sender twice: first as "GetConfig", then with the same data as
            // "BroadCastSettings". A failure sends "-1" and a ServerError message instead.
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            try
            {

                // "data" must parse as a JSON object of string values. Anything else throws, and
                // the catch below answers with "-1".
                Dictionary<string, string> credentials = JsonConvert.DeserializeObject<Dictionary<string, string>>(data.ToString());

                Dictionary<string, string> config = new Dictionary<string, string>();

                // The argument false is passed through to the broker unchanged. saveCredentials
                // calls the same method with true.
                config = qualavex.agent.net.service.EDI_Service.broker.getConfig(false);
                var reply = new Dictionary<string, object>();
                reply.Add("id", requestID);
                reply.Add("type", "GetConfig");
                reply.Add("data", config);

                // SerializeObject produces the text immediately, so changing "type" afterwards
                // does not alter the message already sent.
                client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), messageId));

  
                // Reuses the same dictionary. Only the type changes, so the second message carries
                // the same id and config data as the first.
                reply["type"] = "BroadCastSettings";
                client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), messageId));
            }
            catch (Exception e)
            {
                // Any exception, whether from parsing or from getConfig, ends up here.
                Console.WriteLine("Exception caught in TCPSErver GetConfig() " + e.Message);
                var reply = new Dictionary<string, object>();
                reply.Add("id", requestID);
                reply.Add("type", "GetConfig");
                reply.Add("data", "-1");
                client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), messageId));
                // A separate ServerError message with a fresh tick id follows the "-1" reply. The
                // client gets both a failed result and readable text.
                reply = new Dictionary<string, object>();
                reply.Add("id", DateTime.Now.Ticks);
                reply.Add("type", "ServerError");
                reply.Add("data", "Invalid siteCode or password please check your settings.");
                client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), messageId));
            }
        }
        /// <summary>
        /// Holds the download timer stopped while it fetches either one named file or all result
        /// files, then replies with the boolean outcome.
        /// </summary>
        private void DownloadFiles(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            Dictionary<string, string> fileDetail = new Dictionary<string, string>();
            // Unparseable "data" selects the bulk download. The text "null" also gives a null
            // dictionary and so also selects the bulk path.
            try
            {
                 fileDetail = JsonConvert.DeserializeObject<Dictionary<string, string>>(data.ToString());
            }
            catch (Exception)
            {
                // Null is the marker tested below. It means "download everything", not "no
                // download".
                fileDetail = null;
            }

            // Stopped before the checks, so even the refused path below is covered by the finally
            // that restarts the timer.
            qualavex.agent.net.service.EDI_Service.downloadTimer.Stop();
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "DownloadFiles");

            bool status = false;

            try
            {
                // Both shared flags must be true. If either is false, nothing is downloaded and
                // the client gets false plus a ServerError message.
                if (ConfigClass.isPasswordOKay && ConfigClass.internetStatus)
                {
                    if (fileDetail != null)
                    {
                        // A parsed object must contain "filename" and "fileId". {} throws
                        // KeyNotFoundException here, and then the finally restarts the timer with
                        // no reply sent.
                        status = qualavex.agent.net.service.EDI_Service.broker.downloadResultFile(fileDetail["filename"], fileDetail["fileId"],"download_file");
                    }
                    else
                    {
                        // Chosen only when "data" did not parse to a dictionary.
                        status = qualavex.agent.net.service.EDI_Service.broker.downloadResultFiles();
                    }
                    reply.Add("data", status);
                    // The success path passes requestID as the second constructor argument, while
                    // the refused path below passes messageId.
                    client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
                }
                else
                {
                    // status is still false at this point because no download was attempted.
                    reply.Add("data", status);
                    client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), messageId));
                    reply = new Dictionary<string, object>();
                    reply.Add("id", DateTime.Now.Ticks);
                    reply.Add("type", "ServerError");
                    reply.Add("data", "Invalid SiteCode and Password please check your settings.");
                    client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), messageId));
                }
            }
            finally
            {
                // The timer runs again even when the download or the reply throws.
                qualavex.agent.net.service.EDI_Service.downloadTimer.Start();
            }
        }



        /// <summary>
        /// Runs the broker's test download and replies with its result converted to text. "data" is
        /// not read.
        /// </summary>
        private void DownloadTestFile(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "DownloadTestFile");
            // ToString makes the result a JSON string rather than a raw value in the reply.
            reply.Add("data", qualavex.agent.net.service.EDI_Service.broker.downloadFileTest().ToString());
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), messageId));
          
        }


        /// <summary>
        /// Probes the remote server, logs a warning on failure, and replies with the shared
        /// internet flag.
        /// </summary>
        private void checkInternetServerStatus(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "CheckInternet");
            // The returned value decides only whether a warning is logged.
            bool status = qualavex.agent.net.service.helper.Helper.checkServerStatus();
            if (!status)
            {
                EventLoggingClass.LogMsg("Time out occurred while checking internet server status.", "W", "S");
            }
            // The reply carries ConfigClass.internetStatus, not the local status. The client sees
            // whatever the shared flag holds after the probe.
            reply.Add("data", ConfigClass.internetStatus);
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), messageId));
          
        }

       

        /// <summary>
        /// The text of "data" is the key looked up by the broker, and the value found is returned
        /// as "data".
        /// </summary>
        private void getConfigKeyValue(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetConfigKeyValue");
            reply.Add("data", qualavex.agent.net.service.EDI_Service.broker.getConfigValue(data.ToString()));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Applies each key/value pair through the broker, then replies true.
        /// </summary>
        private void setConfigKeyValue(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            // The cast holds only because the dispatcher deserialized "data" into a
            // Dictionary<string,string> before calling.
            Dictionary<string, string> settings = (Dictionary<string, string>)data;
            foreach (KeyValuePair<string, string> keyValue in settings)
            {
                // Pairs are applied one at a time in dictionary order. If one call throws, the
                // earlier pairs stay applied and no reply is sent.
                qualavex.agent.net.service.EDI_Service.broker.setConfigValue(keyValue.Key, keyValue.Value, false);
            }

            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "SetConfigKeyValue");
            // The reply is a fixed true once the loop finishes; no per-key result is reported.
            reply.Add("data", true);
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Saves the broker config after a server status probe and replies with the outcome. A
        /// failure is also broadcast to every acknowledged client and logged.
        /// </summary>
        private void SaveConfig(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            // The probe's return value is discarded; only the save result decides the reply.
            qualavex.agent.net.service.helper.Helper.checkServerStatus();

            bool status = qualavex.agent.net.service.EDI_Service.broker.saveBrokerConfig();

            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "SaveConfig");
            reply.Add("data", status);

            // The requester always gets the direct reply first, before any failure broadcast.
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
            // A failure goes to all acknowledged clients as a ServerError, not only to the
            // requester, and is also logged with level "E" and source "C".
            if (!status)
            {
                this.sendAll("Unable to submit save changes to the Contoso Diagnostics Server. Please try again later.", "ServerError");
                EventLoggingClass.LogMsg("User tried to save settings: Unable to submit save changes to the Contoso Diagnostics Server.", "E", "C");
            }
        }

        /// <summary>
        /// Replies with the broker's file listing. "data" is not read.
        /// </summary>
        private void getListOfFiles(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            bool status = qualavex.agent.net.service.helper.Helper.checkServerStatus();

            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetListOfFiles");
            // The argument "list" is passed to the broker as given; DownloadFiles passes a
            // different mode string for its single-file call.
            reply.Add("data", qualavex.agent.net.service.EDI_Service.broker.listFiles("list"));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Writes a client-supplied entry to the event log with source "C". No reply is sent.
        /// </summary>
        private void logMsg(object sender, string requestID, object data, string messageId)
        {
            Dictionary<string, object> logEntry = (Dictionary<string, object>)data;
            // Both "logDetails" and "logLevel" must be present; a missing key throws out of the
            // message handler. The level text goes through unchanged, so a client sends codes such
            // as "E" or "W" itself.
            EventLoggingClass.LogMsg(logEntry["logDetails"].ToString(), logEntry["logLevel"].ToString(), "C");
        }

        /// <summary>
        /// Passes the text of "data" to Helper.getServerPath and returns the result as "data".
        /// </summary>
        private void getListOfDirectories(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetListOfDirectories");
            reply.Add("data", qualavex.agent.net.service.helper.Helper.getServerPath(data.ToString()));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Passes the text of "data" to readLog and returns what it reads.
        /// </summary>
        private void getLog(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetLog");
            reply.Add("data", qualavex.agent.net.service.logging.EventLoggingClass.readLog(data.ToString()));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Returns the list from getListOfLogs. "data" is not read.
        /// </summary>
        private void getLogLists(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetLogLists");
            reply.Add("data", qualavex.agent.net.service.logging.EventLoggingClass.getListOfLogs());
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Deletes by the text of "data" and sends no reply, so the client cannot see whether the
        /// deletion worked.
        /// </summary>
        private void deleteLog(object sender, string requestID, object data, string messageId)
        {
            qualavex.agent.net.service.logging.EventLoggingClass.deleteLog(data.ToString());
        }

        /// <summary>
        /// Asks the broker to send the log named by "data". The requester gets no direct reply.
        /// </summary>
        private void sendLog(object sender, string requestID, object data, string messageId)
        {
            bool res = false;
            res = qualavex.agent.net.service.EDI_Service.broker.sendLog(data.ToString());
            // Only failure produces a message, and it is broadcast as a ServerError to every
            // acknowledged client.
            if (!res)
            {
                this.sendAll("Could not send log file " + data.ToString(), "ServerError");
            }
        }

        /// <summary>
        /// Replies with Helper.CheckSavePath applied to the text of "data". The type name
        /// "SavePathOK" is echoed unchanged.
        /// </summary>
        private void checkSavePath(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "SavePathOK");
            reply.Add("data", qualavex.agent.net.service.helper.Helper.CheckSavePath(data.ToString()));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Saves the site code and password, updates the proxy settings, then replies with the
        /// broker config read afresh.
        /// </summary>
        private void saveCredentials(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            Dictionary<string, string> credentials = (Dictionary<string, string>)data;
            // Runs first, so a payload missing "proxyHost" or "proxyPort" still has its
            // credentials saved before the later lookup throws, and then no reply is sent.
            qualavex.agent.net.service.EDI_Service.broker.saveCredentials(credentials["siteCode"], credentials["password"]);
            // Proxy values are only set in memory on ConfigClass; nothing here persists them.
            ConfigClass.proxyHost = credentials["proxyHost"];
            ConfigClass.proxyPort = credentials["proxyPort"];

            reply.Add("id", requestID);
            reply.Add("type", "SaveCredentials");
            // getConfig(true) is read after the credentials and proxy values change, so the reply
            // reflects the new values.
            reply.Add("data", qualavex.agent.net.service.EDI_Service.broker.getConfig(true));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Generates a key pair for the current ConfigClass.siteCode. "data" is not read, so the
        /// site code must already be saved.
        /// </summary>
        private void generateKeyPair(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GenerateKeyPair");
            reply.Add("data", qualavex.agent.net.service.EDI_Service.gpg.generateKeyPair(ConfigClass.siteCode));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Replies with the broker's sendPublicKey result. "data" is not read.
        /// </summary>
        private void sendPublicKey(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "SendPublicKey");
            reply.Add("data", qualavex.agent.net.service.EDI_Service.broker.sendPublicKey());
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// "data" must be integer text such as "42". The text found for that number is returned.
        /// </summary>
        private void getResultText(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetResultText");
            // int.Parse throws on empty or non-numeric text, and the exception leaves the message
            // handler without a reply.
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getResultText(int.Parse(data.ToString())));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        private void getMessageText(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetMessageText");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getMessageText(int.Parse(data.ToString())));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Despite the type name, the parsed integer is passed to getAllResultsByPage.
        /// </summary>
        private void getAllResultsByPatient(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetAllResultsByPatient");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getAllResultsByPage(int.Parse(data.ToString())));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// The integer parsed from "data" is passed to getAllDeletedByPage.
        /// </summary>
        private void getAllDeletedMessages(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetAllDeletedMessages");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getAllDeletedByPage(int.Parse(data.ToString())));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// The integer parsed from "data" is passed to getAllMessagesByPage.
        /// </summary>
        private void getAllMessages(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetAllMessages");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getAllMessagesByPage(int.Parse(data.ToString())));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// "data" selects which DBUtil count to return.
        /// </summary>
        private void getMessageCount(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetMessageCount");
            // Exact, case-sensitive match; for example, "GetDeletedCount" returns
            // getDeletedRecords().
            switch (data.ToString())
            {
                case "GetDeletedCount":
                    reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getDeletedRecords());
                    break;
                case "GetResultUnreadCount":
                    reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getResultCountOfUnread());
                    break;
                case "GetMessageUnreadCount":
                    reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getMessageCountOfUnread());
                    break;
                // An unknown selector adds no "data" key. The client still gets a reply, holding
                // only "id" and "type".
                default:
                    break;
            }
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Returns DBUtil.getTotalCount(). "data" is not read.
        /// </summary>
        private void getTotalCount(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetTotalCount");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getTotalCount());
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// "data" must be a JSON array of strings, for example ["smith","2020"], which is passed on
        /// as the search fields.
        /// </summary>
        private void getAllSearchMessages(object sender, string requestID, object data, string messageId)
        {
            List<string> searchFields = new List<string>();
            // Replaces the empty list just created. "data" text "null" passes null on to DBUtil.
            searchFields = JsonConvert.DeserializeObject<List<string>>(data.ToString());
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetAllSearchMessages");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getAllSearchMessages(searchFields));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// The text of "data" goes to getPageCount unparsed.
        /// </summary>
        private void getPageCount(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetPageCount");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getPageCount(data.ToString()));
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Like getAllSearchMessages, this takes a JSON string array as filters but returns a
        /// count.
        /// </summary>
        private void getSearchPageCount(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            List<string> filters = new List<string>();
            filters = JsonConvert.DeserializeObject<List<string>>(data.ToString());
            reply.Add("id", requestID);
            reply.Add("type", "GetSearchPageCount");
            // The count is sent as text, not as a JSON number.
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getAllSearchCount(filters).ToString());
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Replies with the DBUtil storage figure as text. "data" is not read.
        /// </summary>
        private void getDBStorage(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetDBStorage");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getDBStorage().ToString());
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Reports the current StorageLimit as text.
        /// </summary>
        private void getDBStorageLimit(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetDBStorageLimit");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.StorageLimit.ToString());
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Reports the in-memory StorageOn flag as the text "True" or "False". SaveDBSettings is
        /// what changes it.
        /// </summary>
        private void getStorageOn(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetStorageOn");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.StorageOn.ToString());
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Runs the backup on this message's thread and replies with its result as text.
        /// </summary>
        private void backup(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "BackupDatabase");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.backupDatabase().ToString());
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Replies with the GPG key id held in ConfigClass. "data" is not read.
        /// </summary>
        private void getGpgKeyId(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetGPGKeyId");
            reply.Add("data", ConfigClass.GPGKeyId);
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Reports DaysToKeepResults as text. The value changes only when SaveDBSettings turns
        /// storage on.
        /// </summary>
        private void getDBDaysToKeep(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "GetDBDaysToKeep");
            reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.DaysToKeepResults.ToString());
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Compares the supplied text with the stored password and replies with a JSON boolean.
        /// </summary>
        private void checkPassword(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            string testPassword = data.ToString();
            bool isOkay = false;
            // This is an ordinal, case-sensitive string comparison; "Secret" does not match
            // "secret".
            if (ConfigClass.password == testPassword)
            {
                isOkay = true;
            }
            var reply = new Dictionary<string, object>();
            reply.Add("id", requestID);
            reply.Add("type", "CheckPassword");
            reply.Add("data", isOkay);
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Looks up one of three DBUtil totals and labels the reply with the matching GetTotal
        /// type.
        /// </summary>
        private void getTotalNumbers(object sender, string requestID, string type)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            var reply = new Dictionary<string, object>();

            reply.Add("id", requestID);
            // The dispatcher passes only "Results", "Patients" or "Messages", so one of the first
            // three cases handles every call made from this file.
            switch (type)
            {
                case "Results":
                    reply.Add("type", "GetTotalResults");
                    reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getTotalResults());
                    break;
                case "Messages":
                    reply.Add("type", "GetTotalMessages");
                    reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getTotalMessages());
                    break;
                case "Patients":
                    reply.Add("type", "GetTotalPatients");
                    reply.Add("data", qualavex.agent.net.service.dataAccess.DBUtil.getTotalPatients());
                    break;
                default:
                    reply.Add("type", "GetTotalResults");
                    reply.Add("type", "GetTotalPatients");
                    reply.Add("type", "GetTotalMessages");
                    reply.Add("data", "0");
                    break;
            }
            client.SendMessage(new qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage(JsonConvert.SerializeObject(reply), requestID));
        }

        /// <summary>
        /// Reads the broker config and broadcasts it as "BroadCastSettings" to every acknowledged
        /// client. The sender is included only if it sent "[ACK]".
        /// </summary>
        private void BroadcastConfig(object sender, string requestID, object data, string messageId)
        {
            var client = (qualavex.agent.net.Communication.Scs.Server.IScsServerClient)sender;
            try
            {
                // "data" must parse as a JSON object of string values. Otherwise the exception
                // lands in the empty catch and nothing is broadcast.
                Dictionary<string, string> credentials = JsonConvert.DeserializeObject<Dictionary<string, string>>(data.ToString());
                Dictionary<string, string> config = new Dictionary<string, string>();
                config = qualavex.agent.net.service.EDI_Service.broker.getConfig(false);
                // The broadcast uses a fresh tick id rather than requestID, and any failure is
                // swallowed, so the requester gets no confirmation either way.
                sendAll(config, "BroadCastSettings");
            }
            catch
            {
            }
    
        }
    }
}
