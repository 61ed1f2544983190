/*
 * Reads and changes the patients, results and messages kept in a local SQL Server Compact database
 * through an Entity Framework context, and turns them into rows for display. InitializeConnection
 * loads the settings held in the public static fields, and entityConnectionString builds the
 * connection string once and caches it for every later call. Each method opens its own context,
 * runs its queries and closes the connection itself. Results and messages are first hidden by
 * setting DeleteFlag to "1" (by hand or by DeleteOldRecords) and later removed for good by
 * deleteMarkAsDeleted. Many failures send a "DatabaseLock" notice through
 * EDI_Service.tcpServer.sendAll, write to the event log and return a fixed value instead of
 * throwing.
 */
namespace qualavex.agent.net.service.dataAccess
{
    using qualavex.agent.net.service.config;
    using qualavex.agent.net.service.helper;
    using qualavex.agent.net.service.logging;
    using qualavex.agent.net.service.Model;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data.EntityClient;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Every member is static, so the fields below hold one shared copy of the settings for all
    /// callers in the process.
    /// </summary>
    internal static class DBUtil
    {
        /// <summary>
        /// Page size for the display and page-count methods. InitializeConnection first sets it
        /// from the maxDisplay app setting. After that, each paging method overwrites it with
        /// ConfigClass.maxDisplay whenever the two differ, so the value in ConfigClass wins.
        /// </summary>
        public static int maxDisplay;
        /// <summary>
        /// Parsed from the "Storage" app setting by InitializeConnection.
        /// </summary>
        public static bool StorageOn;
        /// <summary>
        /// Size threshold read by DeleteOldRecords. Once getDBStorage reaches 200 below this value,
        /// age-based purging switches to a fixed 30-day window.
        /// </summary>
        public static int StorageLimit;
        /// <summary>
        /// Age in days after which DeleteOldRecords flags results and messages as deleted. A value
        /// of -1 turns off age-based flagging unless the storage threshold is reached.
        /// </summary>
        public static int DaysToKeepResults;
        /// <summary>
        /// Cache for the entityConnectionString getter. A null or empty value makes the next read
        /// rebuild it from GetEntityConnectionString.
        /// </summary>
        public static string _entityConnectionString;

        #region "Initialize db connection"

        /// <summary>
        /// Sets config variables
        /// </summary>
        public static void InitializeConnection()
        {
            
            // All four keys must exist and parse. A missing key gives a null that fails on
            // ToString, and a bad value fails in Parse; either way the exception reaches the
            // caller. If this never runs, the fields keep their zero defaults. DaysToKeepResults
            // of 0 then sets DeleteOldRecords' cutoff to the present moment, and StorageLimit of 0
            // gives a threshold of -200, so the 30-day branch is always taken.
            maxDisplay = Int32.Parse(ConfigurationManager.AppSettings["maxDisplay"].ToString());
            StorageOn = Boolean.Parse(ConfigurationManager.AppSettings["Storage"].ToString());
            StorageLimit = Int32.Parse(ConfigurationManager.AppSettings["DatabaseStorageCapacity"].ToString());
            DaysToKeepResults = Int32.Parse(ConfigurationManager.AppSettings["DaysToKeepResults"].ToString());
        }

        /// <summary>
        /// Gets the sql connection string
        /// </summary>
        public static string entityConnectionString
        {
            get
            {
                // Lazy build: the first read creates the string and later reads reuse it. Only
                // GetEntityConnectionString supplies the value, so the cached and rebuilt strings
                // are the same.
                if (_entityConnectionString == null || _entityConnectionString == "")
                {
                    // Initialize the static property
                    _entityConnectionString = GetEntityConnectionString();
                }
                return _entityConnectionString;
            }
        }

        /// <summary>
        /// Builds the Entity Framework connection string. It points the model metadata at the
        /// embedded JallaLix resources and the provider at SQL Server Compact 4.0 over the encrypted
        /// file.
        /// </summary>
        public static string GetEntityConnectionString()
        {
            // ADO.NET replaces |DataDirectory| with the application's data directory, so the .sdf
            // file path is relative to the host. Max Database Size and Temp File Max Size are SQL
            // Server Compact limits in megabytes.
            string connectionString = @"Data Source=|DataDirectory|\Database\JallaLix.sdf;Password=YOUR_DB_PASSWORD;Encryption Mode=Engine Default;Max Database Size=4091; Temp File Max Size=4091";  

            EntityConnectionStringBuilder entityString = new EntityConnectionStringBuilder();
            // These three resource names must match the conceptual, storage and mapping files
            // embedded in the assembly under the Model.JallaLix prefix, or the context fails when
            // it first loads its metadata.
            entityString.Metadata = @"res://*/Model.JallaLix.csdl|res://*/Model.JallaLix.ssdl|res://*/Model.JallaLix.msl";
            entityString.Provider = "System.Data.SqlServerCe.4.0";
            entityString.ProviderConnectionString = connectionString;

            // Returns the EF form of the string: metadata, provider name and the provider string
            // above wrapped as one value, which is what the JallaLixEntities constructor takes.
            return entityString.ToString(); 
        }

        /// <summary>
        /// Gets the name of the server the db is on
        /// </summary>
        /// <returns>servername</returns>
        internal static string GetServername()
        {
            // get connection
            JallaLixEntities entities = new JallaLixEntities(entityConnectionString);
            // grab data source
            string result = entities.Connection.DataSource;
            // The value comes from the connection's properties, so reading it does not need an
            // open connection. Close is still called so the context does not keep one open.
            entities.Connection.Close();
            return result;
        }

        /// <summary>
        /// Gets the name of the database
        /// </summary>
        /// <returns>database name</returns>
        internal static string GetDatabase()
        {
            // get connection
            JallaLixEntities entities = new JallaLixEntities(entityConnectionString);
            // retrieve db name
            string result = ((EntityConnection)entities.Connection).StoreConnection.Database;
            // Reads the database name from the inner SQL Server Compact connection
            // (StoreConnection) rather than from the EF wrapper.
            entities.Connection.Close();
            return result;
        }

        /// <summary>
        /// Gets app.config value with specified key
        /// </summary>
        /// <param name="key">value key</param>
        /// <returns>Appconfg value</returns>
        internal static string GetConfigString(string key)
        {
            // A missing key gives an empty string instead of null, so callers can compare or
            // concatenate the result without a null check.
            return ConfigurationManager.AppSettings[key] ?? "";
        }

        /// <summary>
        /// Gets db connection string
        /// </summary>
        /// <returns>connection string</returns>
        internal static string GetConnectionString()
        {
            // get connection
            JallaLixEntities entities = new JallaLixEntities(entityConnectionString);
            // retrieve connection string
            string result = ((EntityConnection)entities.Connection).StoreConnection.ConnectionString;
            // Returns the inner provider string, as set in GetEntityConnectionString, and not the
            // EF string with metadata that entityConnectionString holds.
            entities.Connection.Close();
            return result;
        }

        #endregion

        #region "patient functions"

        /// <summary>
        /// Checks if patient already exists in the database
        /// </summary>
        /// <param name="firstName">Patients first name</param>
        /// <param name="middleName">Patients middle name</param>
        /// <param name="lastName">Patients last name</param>
        /// <param name="dob">Patients date of birth</param>
        /// <param name="patientID">Patients ID</param>
        /// <returns>Bool if patient exists</returns>
        internal static bool checkPatientExist(string firstName, string middleName, string lastName, DateTime dob, out int patientID)
        {
            // Exception and no-match both end with false and patientID 0, so a caller cannot tell
            // a database failure from an unknown patient by the return value alone.
            try
            {
                var entity = new JallaLixEntities(entityConnectionString);                
                bool isPatient = false;

                // Names match without regard to case because both sides are lowered. The date of
                // birth must be equal as a full DateTime, time part included.
                var foundPatient = from Patient in entity.Patients 
                                   where Patient.FirstName.ToLower() == firstName.ToLower()
                                   && Patient.MiddleName.ToLower() == middleName.ToLower()
                                   && Patient.LastName.ToLower() == lastName.ToLower()
                                   && Patient.Dob == dob                                   
                                   select Patient;

                // Runs two queries, Count and then FirstOrDefault. If several patients share the
                // same names and birth date, the id of whichever row the store returns first is
                // used, since the query has no ordering.
                if (foundPatient.Count() > 0)
                {
                    isPatient = true;
                    patientID = foundPatient.FirstOrDefault().id;
                }
                else
                {
                    patientID = 0;
                }

                entity.Connection.Close();

                return isPatient;
            }
            catch (Exception e)
            {
                // The "DatabaseLock" tag goes with every connected-client notice in this class.
                // The full error text goes only to the event log, as the stack trace.
                EDI_Service.tcpServer.sendAll("Unable to check patient exist: Please see logs for further details.", "DatabaseLock");
                EventLoggingClass.LogMsg("Unable to check patient exist " + e.StackTrace, "E", "S");
                patientID = 0;
                return false;
            }
        }
        #endregion

        internal static string getResultText(int resultId)
        {
            try
            {
                var entity = new JallaLixEntities(entityConnectionString);
                // Looks up one result's text by rid. If no row matches, FirstOrDefault gives null,
                // the ToString call below throws, and the catch returns "DBERROR".
                string resultText = entity.Results.Where(Result => Result.rid == resultId).Select(Result => Result.ResultText).FirstOrDefault();
                entity.Connection.Close();
                return resultText.ToString();
            }
            catch (Exception e)
            {
                // Callers receive the literal "DBERROR" in place of result text, so they must
                // check for it before treating the value as content.
                EDI_Service.tcpServer.sendAll("Unable to get Results: See logs for further details.", "DatabaseLock");
                EventLoggingClass.LogMsg("Unable to get Results " + e.StackTrace, "E", "S");
                return "DBERROR";
            }
        }

        internal static string getMessageText(int messageId)
        {
            try
            {
                var entity = new JallaLixEntities(entityConnectionString);
                // Same pattern as getResultText, keyed on Mid in Messages. An unknown id also ends
                // in the catch and returns "DBERROR".
                string resultText = entity.Messages.Where(Message => Message.Mid == messageId).Select(Message => Message.MessageText).FirstOrDefault();
                entity.Connection.Close();
                return resultText.ToString();
            }
            catch (Exception e)
            {
                EDI_Service.tcpServer.sendAll("Unable to get Message: See logs for further details.", "DatabaseLock");
                EventLoggingClass.LogMsg("Unable to get Message " + e.StackTrace, "E", "S");
                return "DBERROR";
            }
        }

        #region "Getting Results/Messages for display"
        
        /// <summary>
        /// gets all results from database
        /// </summary>
        /// <param name="page">Hint Page</param>
        /// <returns>List of strings for each result</returns>
        internal static List<string> getAllResultsByPage(int page)
        {
            try
            {
                var entity = new JallaLixEntities(entityConnectionString);
                List<string> resultStrings = new List<string>();

                // Copies the page size from ConfigClass so that this page and getPageCount split
                // rows the same way.
                if (ConfigClass.maxDisplay != maxDisplay)
                {
                    maxDisplay = ConfigClass.maxDisplay;
                }

                // Converts a 1-based page number to a row offset. With maxDisplay 20, page 1 skips
                // 0 rows and page 3 skips 40. Page 0 or a negative page would give a negative
                // offset, so it is raised to 0 and shows the first page.
                int startPage = (page - 1) * maxDisplay;
                if (startPage < 0)
                {
                    startPage = 0;
                }

                // Inner join: a result whose pid has no matching patient never appears here. Only
                // rows with DeleteFlag "0" are listed, newest ReceiveDate first.
                var results = from Patient in entity.Patients
                              join Result in entity.Results on Patient.id equals Result.pid
                              where Result.DeleteFlag == "0"
                              orderby Result.ReceiveDate descending
                              
                              select new
                                {
                                    FirstName=Patient.FirstName, 
                                    LastName = Patient.LastName, 
                                    Description = Result.Description, 
                                    Filename = Result.Filename, 
                                    ReceiveDate = Result.ReceiveDate, 
                                    Size = Result.Size, 
                                    ReadFlag = Result.ReadFlag, 
                                    Dob = Patient.Dob, 
                                    id = Patient.id, 
                                    rid = Result.rid,
                                    MiddleName =Patient.MiddleName
                                };

                // Skip and Take run in the database after the ordering, so each page is a stable
                // slice of the newest-first list. ToList runs the query before the connection is
                // closed below.
                var pagedResults = results.Skip(startPage).Take(maxDisplay).ToList();

                foreach (var row in pagedResults)
                {
                    DateTime receiveDate = (DateTime)row.ReceiveDate;
                    DateTime Dob = (DateTime)row.Dob;
                    // Builds twelve pipe-separated fields: first name, last name, description,
                    // filename, receive date, size, read flag, birth date, patient id, result id,
                    // a message-id slot fixed at 0 for results, and middle name. Both dates use
                    // the en-AU pattern dd/MM/yyyy HH:mm:ss. A pipe inside any text value would
                    // shift the fields after it.
                    resultStrings.Add(row.FirstName + "|" + row.LastName + "|" + row.Description + "|" + row.Filename + "|" + receiveDate.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|" + row.Size + "|" + row.ReadFlag + "|" + Dob.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|" + row.id + "|" + row.rid + "|0|" + row.MiddleName);
                }
                entity.Connection.Close();

                return resultStrings;
            }
            catch (Exception e)
            {
                var resultStrings = new List<string>();
                EDI_Service.tcpServer.sendAll("Get Results By Page Error: See logs for further details.", "DatabaseLock");
                // This log line also adds the inner exception's message when there is one, which
                // the other handlers in this class leave out.
                EventLoggingClass.LogMsg("Get Results By Page Error " + e.StackTrace + " - " + (e.InnerException != null ? e.InnerException.Message : ""), "E", "S");
                
                // On failure the page holds a single twelve-field row whose first name reads
                // "Please Refresh", dated now, with patient id 1 and result id 1, so the display
                // still gets a row in the usual layout.
                resultStrings.Add("Please Refresh||||" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "||" + 0 + "|" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|" + 1 + "|" + 1 + "|0|");
                return resultStrings;
            }
        }

        /// <summary>
        /// Fills one page of the deleted view with two lists in order: deleted results, then
        /// deleted messages. Each list uses the same offset and page size, so a page can hold up to
        /// twice maxDisplay rows.
        /// </summary>
        internal static List<string> getAllDeletedByPage(int page)
        {
            try
            {
                var entity = new JallaLixEntities(entityConnectionString);
                var resultStrings = new List<string>();

                if (ConfigClass.maxDisplay != maxDisplay)
                {
                    maxDisplay = ConfigClass.maxDisplay;
                }

                int startPage = (page - 1) * maxDisplay;
                if (startPage < 0)
                {
                    startPage = 0;
                }

                var results = from Patient in entity.Patients
                              join Result in entity.Results on Patient.id equals Result.pid
                              where Result.DeleteFlag == "1"
                              orderby Result.ReceiveDate descending
                              select new
                              {
                                  FirstName = Patient.FirstName,
                                  LastName = Patient.LastName,
                                  Description = Result.Description,
                                  Filename = Result.Filename,
                                  ReceiveDate = Result.ReceiveDate,
                                  Size = Result.Size,
                                  ReadFlag = Result.ReadFlag,
                                  Dob = Patient.Dob,
                                  id = Patient.id,
                                  rid = Result.rid,
                                  MiddleName = Patient.MiddleName
                              };

                // Results are paged on their own here; the messages query below applies the same
                // startPage and maxDisplay separately.
                var pagedResults = results.Skip(startPage).Take(maxDisplay).ToList();

                foreach (var row in pagedResults)
                {
                    DateTime receiveDate = (DateTime)row.ReceiveDate;
                    DateTime Dob = (DateTime)row.Dob;
                    resultStrings.Add(row.FirstName + "|" + row.LastName + "|" + row.Description + "|" + row.Filename + "|" + receiveDate.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|" + row.Size + "|" + row.ReadFlag + "|" + Dob.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|" + row.id + "|" + row.rid + "|0|" + row.MiddleName);
                }

                // Deleted messages are paged apart from results with the same offset.
                // getPageCount's "Deleted" branch counts pages from the larger of the two lists to
                // match.
                var messages = (from Message in entity.Messages
                               where Message.DeleteFlag == "1"
                               orderby Message.ReceiveDate descending
                               select new
                               {
                                   Filename = Message.Filename,
                                   ReceiveDate = Message.ReceiveDate,
                                   Size = Message.Size,
                                   ReadFlag = Message.ReadFlag,
                                   Mid = Message.Mid
                               }).Skip(startPage).Take(maxDisplay).ToList();

                foreach (var row in messages)
                {
                    DateTime receiveDate = (DateTime)row.ReceiveDate;
                    // Message rows use the same twelve slots as results, with "N/A" or empty
                    // patient fields, 0 for the patient and result ids, and the message id in the
                    // eleventh slot. A row whose eleventh field is non-zero is a message.
                    resultStrings.Add("N/A||N/A|" + row.Filename + "|" + receiveDate.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|" + row.Size + "|" + row.ReadFlag + "|N/A|" + 0 + "|" + 0 + "|" + row.Mid + "|N/A");
                }

                entity.Connection.Close();

                return resultStrings;
            }
            catch (Exception e)
            {

                EDI_Service.tcpServer.sendAll("Get Delete Messages Error: See logs for further details.", "DatabaseLock");
                EventLoggingClass.LogMsg("Get Delete Messages Error " + e.StackTrace, "E", "S");
                
                var resultStrings = new List<string>();
                // The error row for this view uses the message layout, with "N/A" patient fields
                // and 1 in the message-id slot.
                resultStrings.Add("Please Refresh||||" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|||N/A|" + 0 + "|" + 0 + "|1|N/A");
                return resultStrings;
            }
        }

        #endregion

        /// <summary>
        /// Marks old results and messages as deleted by setting DeleteFlag to "1"; rows are only
        /// removed later by deleteMarkAsDeleted. The cutoff depends on database size first and on
        /// DaysToKeepResults second.
        /// </summary>
        internal static void DeleteOldRecords()
        {
            try
            {
                DateTime dt;
                JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
                
                // The size check comes before the -1 test, so near capacity a 30-day cutoff
                // applies even when age-based purging is switched off. With StorageLimit 4000, a
                // getDBStorage value of 3800 or more triggers it.
                if (getDBStorage() >= StorageLimit - 200)
                {                    
                    int days = 30;
                    dt = DateTime.Now.AddDays(-1 * days);
                }
                else if (DaysToKeepResults == -1)
                {                    
                    // DaysToKeepResults of -1 with the database under the threshold: nothing is
                    // flagged and nothing is logged.
                    return;
                }
                else {
                    // DaysToKeepResults 90 flags every row received more than 90 days before now.
                    dt = DateTime.Now.AddDays(-1 * DaysToKeepResults);
                }

                int totalDel = 0;
                
                // The count covers every older row, including ones already flagged. That makes the
                // logged purge count a count of matching rows, not of rows that changed.
                totalDel = entity.Results.Where(Result => Result.ReceiveDate < dt).Count();

                if (totalDel != 0)
                {
                    var oldrecords = entity.Results.Where(Result => Result.ReceiveDate < dt);
                    foreach (var result in oldrecords)
                    {
                        // Setting the flag on already-deleted rows is harmless. SaveChanges writes
                        // every modified row in one call after the loop.
                        result.DeleteFlag = "1";
                    }
                    entity.SaveChanges();
                }

                // count holds the running total for the log line: results first, then messages
                // added below.
                var count = totalDel;

                totalDel = 0;
                totalDel = entity.Messages.Where(Message => Message.ReceiveDate < dt).Count();
                count += totalDel;
                if (totalDel != 0)
                {
                    var oldmessages = entity.Messages.Where(Message => Message.ReceiveDate < dt);
                    foreach (var result in oldmessages)
                    {
                        result.DeleteFlag = "1";
                    }
                    entity.SaveChanges();
                    // The results and messages changes are saved separately. A failure on messages
                    // leaves the results already flagged and ends in the catch, which only logs.
                    entity.Connection.Close();
                }
                if (count != 0)
                {
                    // Logs at information level only when at least one row matched either query.
                    EventLoggingClass.LogMsg("Old results and messages have been purged: record count: " + count.ToString(), "I", "S");
                }

            }
            catch (Exception e)
            {
                EventLoggingClass.LogMsg("Error deleting old results and messages: " + e.StackTrace, "E", "S");
            }
        }


        /// <summary>
        /// Deletes all messages and results where delete flag is 1
        /// </summary>
        internal static void deleteMarkAsDeleted()
        {
            // Permanently removes every result and message whose DeleteFlag is "1", results first.
            // Each group is counted, deleted one object at a time and saved with its own
            // SaveChanges.
            try
            {
                // declaring
                int deleteCount = 0;
                JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
                // Counted before the delete loop so the log can report how many rows are removed,
                // since the query returns nothing once they are gone.
                deleteCount = entity.Results.Where(Result => Result.DeleteFlag == "1").Count();
                var oldResults = entity.Results.Where(Result => Result.DeleteFlag == "1");
                foreach (var result in oldResults)
                {
                    entity.Results.DeleteObject(result);
                }
                // Results are saved before messages are read. If the message step then fails, the
                // results stay deleted and the catch only logs.
                entity.SaveChanges();
                if (deleteCount > 0)
                {
                    EventLoggingClass.LogMsg(deleteCount.ToString() + " Result(s) deleted.", "I", "S");
                }

                // get old messages where deleteflag == 1
                deleteCount = entity.Messages.Where(Message => Message.DeleteFlag == "1").Count();
                var oldMessages = entity.Messages.Where(Message => Message.DeleteFlag == "1");
                foreach (var result in oldMessages)
                {
                    entity.Messages.DeleteObject(result);
                }
                entity.SaveChanges();
                entity.Connection.Close();
                if (deleteCount > 0)
                {
                    EventLoggingClass.LogMsg(deleteCount.ToString() + " Message(s) deleted.", "I", "S");
                }
            }
            catch (Exception e)
            {
                EventLoggingClass.LogMsg("Error delete old messages: " + e.StackTrace, "E", "S");
            }
        }

        /// <summary>
        /// Count the unread results within the database
        /// </summary>
        /// <returns>Unread results</returns>
        internal static string getResultCountOfUnread()
        {
            try
            {
                JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
                // Unread means ReadFlag "0"; rows flagged deleted are left out even if unread. The
                // flags are strings, so the comparison is with "0", not a number.
                int records = entity.Results.Where(Result => Result.ReadFlag == "0" && Result.DeleteFlag == "0").Count();
                entity.Connection.Close();
                return records.ToString();
            }
            catch (Exception e)
            {
                EDI_Service.tcpServer.sendAll("Result Count Unread Error: Please see logs for further details.", "DatabaseLock");
                EventLoggingClass.LogMsg("Result Count Unread Error " + e.StackTrace, "E", "S");
                // Returns "0" on failure, the same value as an empty table, so the display shows a
                // zero count rather than an error.
                return "0";
            }
        }

        /// <summary>
        /// Counts the number of unread messages
        /// </summary>
        /// <returns>Unread messages</returns>
        internal static string getMessageCountOfUnread()
        {
            try
            {
                JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
                int records = entity.Messages.Where(Message => Message.ReadFlag == "0" && Message.DeleteFlag == "0").Count();
                entity.Connection.Close();
                return records.ToString();
            }
            catch (Exception e)
            {
                EDI_Service.tcpServer.sendAll("Count UnRead Error: Please see logs for further details.", "DatabaseLock");
                EventLoggingClass.LogMsg("Count UnRead Error " + e.StackTrace, "E", "S");
                return "0";
            }
        }

        /// <summary>
        /// Counts the number of deleted records within db
        /// </summary>
        /// <returns>count of deleted</returns>
        internal static string getDeletedRecords()
        {
            // Has no try block, unlike the count methods above, so any database exception reaches
            // the caller. Returns deleted results plus deleted messages as a string.
            var entity = new JallaLixEntities(entityConnectionString);
            int resultRecords = entity.Results.Where(Result => Result.DeleteFlag == "1").Count();
            int messageRecords = entity.Messages.Where(Message => Message.DeleteFlag == "1").Count();
            int total = resultRecords + messageRecords;
            entity.Connection.Close();
            return total.ToString();
        }

        #region "Mark Flags"
        
        /// <summary>
        /// Mark a message as read
        /// </summary>
        /// <param name="mid">Message ID</param>
        internal static void markMessageAsRead(int mid)
        {
            // Each mark method below follows one pattern: load the row by id, set one string flag
            // to "0" or "1", save, close. None catches exceptions. An id with no row leaves the
            // variable null and the flag assignment throws to the caller.
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            Message message = entity.Messages.Where(Message => Message.Mid == mid).FirstOrDefault();
            // "1" marks read and "0" marks unread, the values the unread counts and display rows
            // rely on.
            message.ReadFlag = "1";
            entity.SaveChanges();
            entity.Connection.Close();
        }

        /// <summary>
        /// Mark a result as read
        /// </summary>
        /// <param name="rid">Result ID</param>
        internal static void markResultAsRead(int rid)
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            Result result = entity.Results.Where(Result => Result.rid == rid).FirstOrDefault();
            result.ReadFlag = "1";
            entity.SaveChanges();
            entity.Connection.Close();
        }

        /// <summary>
        /// Mark a message as unread
        /// </summary>
        /// <param name="mid">Message ID</param>
        internal static void markMessageAsUnRead(int mid)
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            Message message = entity.Messages.Where(Message => Message.Mid == mid).FirstOrDefault();
            message.ReadFlag = "0";
            entity.SaveChanges();
            entity.Connection.Close();
        }

        /// <summary>
        /// Mark a Result as unread
        /// </summary>
        /// <param name="rid">Result ID</param>
        internal static void markResultAsUnRead(int rid)
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            Result result = entity.Results.Where(Result => Result.rid == rid).FirstOrDefault();
            result.ReadFlag = "0";
            entity.SaveChanges();
            entity.Connection.Close();
        }

        /// <summary>
        /// Mark a message as deleted
        /// </summary>
        /// <param name="mid">Message ID</param>
        internal static void markMessageAsDeleted(int mid)
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            Message message = entity.Messages.Where(Message => Message.Mid == mid).FirstOrDefault();
            // A flag of "1" moves the message out of getAllMessagesByPage and into
            // getAllDeletedByPage. deleteMarkAsDeleted later removes it for good.
            message.DeleteFlag = "1";
            entity.SaveChanges();
            entity.Connection.Close();
        }

        /// <summary>
        /// Mark a message as undeleted
        /// </summary>
        /// <param name="mid">Message ID</param>
        internal static void markMessageAsUnDeleted(int mid)
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            Message message = entity.Messages.Where(Message => Message.Mid == mid).FirstOrDefault();
            // Setting the flag back to "0" restores a message that deleteMarkAsDeleted has not yet
            // removed.
            message.DeleteFlag = "0";
            entity.SaveChanges();
            entity.Connection.Close();
        }

        /// <summary>
        /// Mark a result as deleted
        /// </summary>
        /// <param name="rid">Result ID</param>
        internal static void markResultAsDeleted(int rid)
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            Result result = entity.Results.Where(Result => Result.rid == rid).FirstOrDefault();
            // Same effect for a result: it leaves getAllResultsByPage and the search, and appears
            // in the deleted view.
            result.DeleteFlag = "1";
            entity.SaveChanges();
            entity.Connection.Close();
        }

        /// <summary>
        /// Mark a result as undeleted
        /// </summary>
        /// <param name="rid">Result ID</param>
        internal static void markResultAsUnDeleted(int rid)
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            Result result = entity.Results.Where(Result => Result.rid == rid).FirstOrDefault();
            result.DeleteFlag = "0";
            entity.SaveChanges();
            entity.Connection.Close();
        }
        #endregion

        #region "Counts and paging"

        /// <summary>
        /// Calculate the result count for pages
        /// </summary>
        /// <param name="messageType">Message Type</param>
        /// <returns>count</returns>
        internal static int getPageCount(string messageType)
        {
            // Returns a page count for "Message", "Result" or "Deleted". It uses the same
            // maxDisplay as the paging methods so page numbers line up with their offsets.
            try
            {
                var entity = new JallaLixEntities(entityConnectionString);
                if (ConfigClass.maxDisplay != maxDisplay)
                {
                    maxDisplay = ConfigClass.maxDisplay;
                }
                int count = 0;
                int pages = 1;
                // Page count for one list type. An unknown messageType leaves pages at 1.
                // "Deleted" counts the pages getAllDeletedByPage fills: results and messages share
                // each page's offset.
                if (messageType == "Message")
                {
                    count = entity.Messages.Where(Message => Message.DeleteFlag == "0").Count();
                    // Up to one full page of rows, including zero rows, counts as one page. The
                    // double division keeps a fraction: 15 rows over 20 gives 0.75, so one page.
                    if ((double)count / (double)maxDisplay <= 1)
                    {
                        pages = 1;
                    }
                    else
                    {
                        // Ceiling division: 45 rows with maxDisplay 20 gives 2 remainder 5, so 3
                        // pages; 40 rows gives 2 remainder 0, so 2 pages. With maxDisplay 0,
                        // DivRem throws and the catch returns 1.
                        int pageCount = Math.DivRem(count, maxDisplay, out int result);
                        pages = result == 0 ? pageCount : pageCount + 1;
                    }
                }
                else if (messageType == "Result")
                {
                    count = entity.Results.Where(Result => Result.DeleteFlag == "0").Count();
                    if ((double)count / (double)maxDisplay <= 1)
                    {
                        pages = 1;
                    }
                    else
                    {
                        int pageCount = Math.DivRem(count, maxDisplay, out int result);
                        pages = result == 0 ? pageCount : pageCount + 1;
                    }
                }else if (messageType == "Deleted")
                {
                    count = Math.Max(entity.Results.Where(Result => Result.DeleteFlag == "1").Count(), entity.Messages.Where(Message => Message.DeleteFlag == "1").Count());
                    if ((double)count / (double)maxDisplay <= 1)
                    {
                        pages = 1;
                    }
                    else
                    {
                        int pageCount = Math.DivRem(count, maxDisplay, out int result);
                        pages = result == 0 ? pageCount : pageCount + 1;
                    }
                }
                entity.Connection.Close();
                return pages;
            }
            catch (Exception e)
            {
                EventLoggingClass.LogMsg("Page Count Error " + e.StackTrace, "W", "S");
                // Failure is logged as a warning and one page is reported. This handler does not
                // notify clients, unlike the list methods.
                return 1;
            }
        }

        /// <summary>
        /// One page of non-deleted messages, newest first, in the same twelve-field message layout
        /// that getAllDeletedByPage uses.
        /// </summary>
        internal static List<string> getAllMessagesByPage(int page)
        {
            try
            {
                var entity = new JallaLixEntities(entityConnectionString);
                var resultStrings = new List<string>();

                if (ConfigClass.maxDisplay != maxDisplay)
                {
                    maxDisplay = ConfigClass.maxDisplay;
                }

                // Same offset rule as the result pages: with maxDisplay 20, page 2 starts at row
                // 20, and any page below 1 starts at row 0.
                int startPage = (page - 1) * maxDisplay;
                if (startPage < 0)
                {
                    startPage = 0;
                }

                var results = from Message in entity.Messages
                              where Message.DeleteFlag == "0"
                              orderby Message.ReceiveDate descending
                              select new
                              {
                                  Filename = Message.Filename,
                                  ReceiveDate = Message.ReceiveDate,
                                  Size = Message.Size,
                                  ReadFlag = Message.ReadFlag,
                                  Mid = Message.Mid
                              };

                var pagedResults = results.Skip(startPage).Take(maxDisplay).ToList();

                foreach (var row in pagedResults)
                {
                    DateTime receiveDate = (DateTime)row.ReceiveDate;
                    resultStrings.Add("N/A||N/A|" + row.Filename + "|" + receiveDate.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) 
                        + "|" + row.Size + "|" + row.ReadFlag + "|N/A|" + 0 + "|" + 0 + "|" + row.Mid + "|N/A");
                }

                entity.Connection.Close();

                return resultStrings;
            }
            catch (Exception e)
            {
                EDI_Service.tcpServer.sendAll("Messages By Page Error: See logs for further details.", "DatabaseLock");
                EventLoggingClass.LogMsg("Messages By Page Error " + e.StackTrace, "E", "S");
                var resultStrings = new List<string>();
                // The error row matches the message layout, with 1 in the message-id slot.
                resultStrings.Add("Please Refresh||||" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|||N/A|" + 0 + "|" + 0 + "|1|N/A");
                return resultStrings;

            }
        }

        /// <summary>
        /// Gets all search messages with the search string specified
        /// </summary>
        /// <param name="searchString">inputs from the search form</param>
        /// <returns>List of strings for each message to be displayed</returns>
        internal static List<string> getAllSearchMessages(List<string> searchString)
        {
            // Searches non-deleted results that have a patient. A row matches if any one condition
            // holds: description contains the term, first name contains it, last name contains it,
            // or the birth date equals the one given.
            try
            {
                // Positions are fixed: 0 first name, 1 last name, 2 birth date text, 3
                // description, 4 page number. A shorter list or a page that does not parse throws,
                // and the catch returns the error row.
                string firstName = searchString[0];
                string lastName = searchString[1];
                string dob = searchString[2];
                string desc = searchString[3];
                int page = Int32.Parse(searchString[4]);
                DateTime dateOfBirth = new DateTime();
                if (dob != "")
                {
                    // Parsed with en-AU, so the day comes before the month. Text that does not
                    // parse throws into the catch. An empty string leaves the default DateTime,
                    // which is never used because the query below without the date test runs
                    // instead.
                    dateOfBirth = DateTime.Parse(dob, new CultureInfo("en-AU"));
                }
                if (ConfigClass.maxDisplay != maxDisplay)
                {
                    maxDisplay = ConfigClass.maxDisplay;
                }

                int startPage = (page - 1) * maxDisplay;
                if (startPage < 0)
                {
                    startPage = 0;
                }

                JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
                List<string> resultStrings = new List<string>();
                // Two queries are needed because the birth-date test may only apply when a date
                // was given. Otherwise the default DateTime would be compared against every
                // patient.
                if (dob != "")
                {
                    var results = from Patient in entity.Patients
                                  join Result in entity.Results on Patient.id equals Result.pid
                                  where Result.DeleteFlag == "0"
                                  && ((Result.Description.Contains(desc)) || 
                                      (Patient.FirstName.Contains(firstName))||
                                      (Patient.LastName.Contains(lastName))||
                                      (Patient.Dob == dateOfBirth ))                                  
                                  orderby Result.ReceiveDate descending
                                  select new
                                  {
                                      FirstName = Patient.FirstName,
                                      LastName = Patient.LastName,
                                      Description = Result.Description,
                                      Filename = Result.Filename,
                                      ReceiveDate = Result.ReceiveDate,
                                      Size = Result.Size,
                                      ReadFlag = Result.ReadFlag,
                                      Dob = Patient.Dob,
                                      id = Patient.id,
                                      rid = Result.rid,
                                      MiddleName = Patient.MiddleName
                                  };

                    // The search is paged like the plain lists, with startPage derived from
                    // searchString[4] and the shared maxDisplay.
                    var pagedResults = results.Skip(startPage).Take(maxDisplay).ToList();

                    foreach (var row in pagedResults)
                    {
                        DateTime receiveDate = (DateTime)row.ReceiveDate;
                        DateTime DateOfBirth = (DateTime)row.Dob;
                        resultStrings.Add(row.FirstName + "|" + row.LastName + "|" + row.Description + "|" + row.Filename + "|" + receiveDate.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|" + row.Size + "|" + row.ReadFlag + "|" + DateOfBirth.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|" + row.id + "|" + row.rid + "|0|" + row.MiddleName);
                    }


                }
                else
                {
                    var results = from Patient in entity.Patients
                                  join Result in entity.Results on Patient.id equals Result.pid
                                  where Result.DeleteFlag == "0"
                                  && ((Result.Description.Contains(desc)) ||
                                      (Patient.FirstName.Contains(firstName)) ||
                                      (Patient.LastName.Contains(lastName)))
                                  orderby Result.ReceiveDate descending
                                  select new
                                  {
                                      FirstName = Patient.FirstName,
                                      LastName = Patient.LastName,
                                      Description = Result.Description,
                                      Filename = Result.Filename,
                                      ReceiveDate = Result.ReceiveDate,
                                      Size = Result.Size,
                                      ReadFlag = Result.ReadFlag,
                                      Dob = Patient.Dob,
                                      id = Patient.id,
                                      rid = Result.rid,
                                      MiddleName = Patient.MiddleName
                                  };

                    var pagedResults = results.Skip(startPage).Take(maxDisplay).ToList();

                    foreach (var row in pagedResults)
                    {
                        DateTime receiveDate = (DateTime)row.ReceiveDate;
                        DateTime DateOfBirth = (DateTime)row.Dob;
                        resultStrings.Add(row.FirstName + "|" + row.LastName + "|" + row.Description + "|" + row.Filename + "|" + receiveDate.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|" + row.Size + "|" + row.ReadFlag + "|" + DateOfBirth.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "|" + row.id + "|" + row.rid + "|0|" + row.MiddleName);
                    }
                }
                entity.Connection.Close();
                return resultStrings;
            }
            catch (Exception e)
            {
                EDI_Service.tcpServer.sendAll("Search Error: See logs for further details", "DatabaseLock");
                EventLoggingClass.LogMsg("Search Error " + e.StackTrace, "E", "S");
                var resultStrings = new List<string>();
                // This error row has "N/A" in the description and birth-date slots and 1 in the
                // message-id slot, but it keeps the same twelve-field count as the normal rows.
                resultStrings.Add("Please Refresh||" + "N/A" + "||" + "" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU")) + "||" + 0 + "|" + "N/A" + "|" + 0 + "|" + 0 + "|"                    + 1 + "|" + "N/A");
                return resultStrings;

            }
        }

        /// <summary>
        /// returns count for the search results
        /// </summary>
        /// <param name="searchString">Search variables</param>
        /// <returns>count of results</returns>
        internal static int getAllSearchCount(List<string> searchString)
        {
            // Runs the same two conditions as getAllSearchMessages but returns the number of
            // pages, not the number of rows, so the page count matches the search pages. It does
            // not read searchString[4].
            try
            {
                string firstName = searchString[0];
                string lastName = searchString[1];
                string dob = searchString[2];
                string desc = searchString[3];
                DateTime dateOfBirth = new DateTime();
                if (dob != "")
                {
                    dateOfBirth = DateTime.Parse(dob, new CultureInfo("en-AU"));
                }
                JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
                List<string> resultStrings = new List<string>();

                int count = 0;
                int pages = 1;
                // The birth-date condition is included only when a date was given, as in
                // getAllSearchMessages, so both methods match the same rows.
                if (dob != "")
                {
                    var results = from Patient in entity.Patients
                                  join Result in entity.Results on Patient.id equals Result.pid
                                  where Result.DeleteFlag == "0"
                                  && ((Result.Description.Contains(desc)) ||
                                      (Patient.FirstName.Contains(firstName)) ||
                                      (Patient.LastName.Contains(lastName)) ||
                                      (Patient.Dob == dateOfBirth))
                                  orderby Result.ReceiveDate descending
                                  select new
                                  {
                                      FirstName = Patient.FirstName,
                                      LastName = Patient.LastName,
                                      Description = Result.Description,
                                      Filename = Result.Filename,
                                      ReceiveDate = Result.ReceiveDate,
                                      Size = Result.Size,
                                      ReadFlag = Result.ReadFlag,
                                      Dob = Patient.Dob,
                                      id = Patient.id,
                                      rid = Result.rid,
                                      MiddleName = Patient.MiddleName
                                  };
                    count = results.Count();
                }
                else
                {
                    var results = from Patient in entity.Patients
                                  join Result in entity.Results on Patient.id equals Result.pid
                                  where Result.DeleteFlag == "0"
                                  && ((Result.Description.Contains(desc)) ||
                                      (Patient.FirstName.Contains(firstName)) ||
                                      (Patient.LastName.Contains(lastName)))
                                  orderby Result.ReceiveDate descending
                                  select new
                                  {
                                      FirstName = Patient.FirstName,
                                      LastName = Patient.LastName,
                                      Description = Result.Description,
                                      Filename = Result.Filename,
                                      ReceiveDate = Result.ReceiveDate,
                                      Size = Result.Size,
                                      ReadFlag = Result.ReadFlag,
                                      Dob = Patient.Dob,
                                      id = Patient.id,
                                      rid = Result.rid,
                                      MiddleName = Patient.MiddleName
                                  };
                    count = results.Count();
                }
                if (ConfigClass.maxDisplay != maxDisplay)
                {
                    maxDisplay = ConfigClass.maxDisplay;
                }
                // Same ceiling rule as getPageCount: 21 matches with maxDisplay 20 gives 20/20
                // remainder 1, so 2 pages. No matches gives 1 page.
                if ((double)count / (double)maxDisplay <= 1)
                {
                    pages = 1;
                }
                else
                {
                    int pageCount = Math.DivRem(count, maxDisplay, out int result);
                    pages = result == 0 ? pageCount : pageCount + 1;
                }
                entity.Connection.Close();
                return pages;
            }
            catch (Exception e)
            {
                EventLoggingClass.LogMsg("Page Count Error " + e.StackTrace, "W", "S");
                return 1;
            }
        }

        /// <summary>
        /// Returns a row count, not pages, for "Message", "Result" or "Delete". The Statistics
        /// region has an overload with no parameter that returns a string.
        /// </summary>
        internal static int getTotalCount(string messageType)
        {
            try
            {
                var entity = new JallaLixEntities(entityConnectionString);
                int count = 0;

                // Any other messageType, including "Deleted" as used by getPageCount, matches no
                // case and returns 0.
                switch(messageType)
                {
                    case ("Message"):
                        count = entity.Messages.Where(Message => Message.DeleteFlag == "0").Count();
                        break;
                   case ("Result"):
                        count = entity.Results.Where(Result => Result.DeleteFlag == "0").Count();
                        break;
                    case ("Delete"):
                        count = entity.Results.Where(Result => Result.DeleteFlag == "1").Count();
                        // Deleted results and deleted messages are added together here, while
                        // getPageCount's "Deleted" branch takes the larger of the two.
                        count = count + entity.Messages.Where(Message => Message.DeleteFlag == "1").Count();
                        break;
                }

                entity.Connection.Close();
                return count;
            }
            catch (Exception e)
            {
                EDI_Service.tcpServer.sendAll("Total Count Error: Please see logs for further details.", "DatabaseLock");
                EventLoggingClass.LogMsg("Total Count Error " + e.StackTrace, "E", "S");
                return 0;
            }
        }

        internal static double getDBStorage()
        {
            // Looks for the file under the application base directory, the same
            // Database\JallaLix.sdf file that the connection string names.
            FileInfo databaseFile = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\Database\\JallaLix.sdf");
            if (databaseFile.Exists)
            {
                // Rounded to two decimals so it compares cleanly with StorageLimit in
                // DeleteOldRecords.
                double sizeInMB = Math.Round(Helper.ConvertBytesToMegabytes(databaseFile.Length), 2);                                
                return sizeInMB;
            }
            // A missing file reports 0, so DeleteOldRecords takes its size branch only when
            // StorageLimit is 200 or less.
            return 0;
        }

        /// <summary>
        /// Copies the database file into Database\Backups, creating the folder if needed. Returns
        /// false when the file is missing or the copy fails, and logs only the failure.
        /// </summary>
        internal static bool backupDatabase()
        {
            try
            {
                FileInfo databaseFile = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\Database\\JallaLix.sdf");
                if (databaseFile.Exists)
                {
                    string backupsFolder = AppDomain.CurrentDomain.BaseDirectory + "\\Database\\Backups";
                    if (!Directory.Exists(backupsFolder))
                    {
                        Directory.CreateDirectory(backupsFolder);
                    }

                    // The name carries only the day as yyyyMMdd, and overwrite is true. A second
                    // backup on the same day replaces the first, so one copy per day is kept.
                    databaseFile.CopyTo(backupsFolder + "\\Backup_"+ DateTime.Now.ToString("yyyyMMdd") + ".sdf", true);
                    return true;
                }
                else
                {
                    return false;
                }
            }catch(Exception e)
            {
                EventLoggingClass.LogMsg("Unable to backup: " + e.StackTrace, "E", "S");
                return false;
            }
        }

        #endregion

        #region "Statistics"

        /// <summary>
        /// Statistics methods return strings and have no try block, so database errors reach the
        /// caller. This one adds non-deleted results and non-deleted messages.
        /// </summary>
        internal static string getTotalCount()
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);

            int resultRecords = entity.Results.Where(Result=>Result.DeleteFlag=="0").Count();
            int messageRecords = entity.Messages.Where(Message => Message.DeleteFlag == "0").Count();
            int total = resultRecords + messageRecords;
            entity.Connection.Close();
            return total.ToString();
        }

        internal static string getTotalMessages()
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            int messageRecords = entity.Messages.Where(Message => Message.DeleteFlag == "0").Count();            
            entity.Connection.Close();
            return messageRecords.ToString();
        }

        internal static string getTotalResults()
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            int resultRecords = entity.Results.Where(Result => Result.DeleteFlag == "0").Count();
            entity.Connection.Close();
            return resultRecords.ToString();
        }

        internal static string getTotalPatients()
        {
            JallaLixEntities entity = new JallaLixEntities(entityConnectionString);
            // Counts every patient row, including patients whose results have all been deleted.
            int patientCount = entity.Patients.Select(Patient=>Patient).Count();
            entity.Connection.Close();
            return patientCount.ToString();
        }
        #endregion
        
    }
}
