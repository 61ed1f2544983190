/*
 * Holds the results viewer's state and sends its requests to the service through
 * ConfigClass.client. The service's replies are parsed into the bound properties. GetPageCount or
 * GetSearchPageCount fixes the page count and keeps pageNumber inside it. ShowPage then loads a
 * page through the GetListOf methods, which all go through getList. getList records the page and
 * the MessageType, and ShowPage uses that MessageType on the next call, so the list type shown and
 * the page number travel together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using qualavex.agent.net.config;
using qualavex.agent.net.results;

namespace qualavex.agent.net.messaging
{
    /// <summary>
    /// The results viewer's state and its requests to the service: pages of results, messages,
    /// deleted items and search hits (the service's 12-field rows made into Patient rows), their
    /// counts, the text of the item read, and the database's storage settings.
    /// </summary>
    public class ViewResultListener : Listener
    {
        /// <summary>
        /// The only instance, because the constructor is private; the view model and the views
        /// share its state.
        /// </summary>
        private static readonly ViewResultListener instance = new ViewResultListener();

        public static ViewResultListener Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The choices of how long results are kept, in days (-1 keeps them all), in the order of
        /// DaysToKeepChoices.
        /// </summary>
        private static readonly int[] daysToKeep = { -1, 30, 60, 90, 180, 365 };

        /// <summary>
        /// Backing field of ListOfPatientResults; getList assigns the property, not this field, so
        /// the change is reported.
        /// </summary>
        public ObservableCollection<Patient> listOfPatientResults;
        /// <summary>
        /// Before any list is loaded, ShowPage takes its default branch and loads results.
        /// </summary>
        private string messageType = "Results";
        private int pageCount = 1;
        private Visibility busySpinnerVisibility = Visibility.Hidden;
        private string messageUnreadCount;
        private string resultUnreadCount;
        private string deletedCount;
        private string resultText;
        private string fullName;
        private string totalResults;
        private string totalPatients;
        private string totalMessages;
        private string storageCapacity;
        private string storageLimit;
        private bool storageOn;
        /// <summary>
        /// An index into daysToKeep, not a number of days; -1 means no choice is selected.
        /// </summary>
        private int daysToKeepResults = -1;
        /// <summary>
        /// The days last read from the service; it stays -1 until a reply parses as an integer.
        /// </summary>
        private int serverDaysToKeep = -1;

        /// <summary>
        /// Sent in this order (first name, last name, date of birth, description) by both search
        /// requests.
        /// </summary>
        public string searchfirstName { get; set; }
        public string searchlastName { get; set; }
        public string searchDob { get; set; }
        public string searchDesc { get; set; }

        /// <summary>
        /// Rows a page; 0 leaves the service's own page size.
        /// </summary>
        public int maxDisplay { get; set; }
        /// <summary>
        /// Set only by getList and keepPageWithin.
        /// </summary>
        public int pageNumber { get; private set; }

        public InlineCollection flowDocInlines { get; set; }
        public BlockCollection flowDocBlocks { get; set; }
        public FontFamily fontFamily { get; set; }

        private ViewResultListener()
        {
            // Empty strings, so the search lists sent to the service never carry null.
            searchfirstName = searchlastName = searchDob = searchDesc = "";
            pageNumber = 1;
            // Each index matches daysToKeep: 0 "Keep all results" is -1 days, and 3 "90 days" is
            // 90.
            DaysToKeepChoices = new[] { "Keep all results", "30 days", "60 days", "90 days", "180 days", "365 days" };
        }

        public ObservableCollection<Patient> ListOfPatientResults
        {
            get { return listOfPatientResults; }
            set { Set(ref listOfPatientResults, value); }
        }

        /// <summary>
        /// "Results", "Messages", "Deleted" or "Search": what the list shows.
        /// </summary>
        public string MessageType { get { return messageType; } set { Set(ref messageType, value); } }
        public int PageCount { get { return pageCount; } set { Set(ref pageCount, value); } }
        public Visibility BusySpinnerVisibility { get { return busySpinnerVisibility; } set { Set(ref busySpinnerVisibility, value); } }
        public string MessageUnreadCount { get { return messageUnreadCount; } set { Set(ref messageUnreadCount, value); } }
        public string ResultUnreadCount { get { return resultUnreadCount; } set { Set(ref resultUnreadCount, value); } }
        public string DeletedCount { get { return deletedCount; } set { Set(ref deletedCount, value); } }
        public string ResultText { get { return resultText; } set { Set(ref resultText, value); } }
        public string FullName { get { return fullName; } set { Set(ref fullName, value); } }
        public string TotalResults { get { return totalResults; } set { Set(ref totalResults, value); } }
        public string TotalPatients { get { return totalPatients; } set { Set(ref totalPatients, value); } }
        public string TotalMessages { get { return totalMessages; } set { Set(ref totalMessages, value); } }
        public string StorageCapacity { get { return storageCapacity; } set { Set(ref storageCapacity, value); } }
        public string StorageLimit { get { return storageLimit; } set { Set(ref storageLimit, value); } }
        public bool StorageOn { get { return storageOn; } set { Set(ref storageOn, value); } }
        public string[] DaysToKeepChoices { get; private set; }

        /// <summary>
        /// The index in DaysToKeepChoices of how long results are kept.
        /// </summary>
        public int DaysToKeepResults { get { return daysToKeepResults; } set { Set(ref daysToKeepResults, value); } }

        public void TurnOnBusySpinner(string state)
        {
            // getList passes "Visible" before its request and "Hidden" after it.
            BusySpinnerVisibility = toVisibility(state);
        }

        public void ReceiveMessageUnreadCount(string count)
        {
            MessageUnreadCount = count;
        }

        public void ReceiveResultUnreadCount(string count)
        {
            ResultUnreadCount = count;
        }

        public void ReceiveDeletedCount(string count)
        {
            DeletedCount = count;
        }

        public void ReceiveResultText(string text)
        {
            ResultText = text;
        }

        public void ReceiveFullName(string name)
        {
            FullName = name;
        }

        /// <summary>
        /// The number of pages of "Result", "Message" or "Deleted" at maxDisplay rows a page; the page
        /// shown goes back to the first, or else stays within the pages there are.
        /// </summary>
        public void GetPageCount(string type, bool firstPage)
        {
            // The page size goes to the service before the count is asked for, so the count
            // reflects it. Zero or a negative value sends nothing.
            if (maxDisplay > 0)
            {
                ConfigClass.client.sendMessage("MaxDisplay", maxDisplay);
            }
            // A reply that does not parse as an integer gives one page; a reply of "4" gives 4.
            PageCount = toInt(ConfigClass.client.requestReplyMessage("GetPageCount", type), 1);
            // Runs after PageCount is set. On page 5 with a new count of 3, the page becomes 3.
            keepPageWithin(firstPage);
        }

        public void GetSearchPageCount(bool firstPage)
        {
            if (maxDisplay > 0)
            {
                ConfigClass.client.sendMessage("MaxDisplay", maxDisplay);
            }
            // The same four search fields as GetListOfSearch, without the page.
            PageCount = toInt(ConfigClass.client.requestReplyMessage("GetSearchPageCount", new List<string> { searchfirstName, searchlastName, searchDob, searchDesc }), 1);
            keepPageWithin(firstPage);
        }

        public void GetListOfPatients(int page)
        {
            getList("GetAllResultsByPatient", page.ToString(), "Results", page);
        }

        public void GetListOfMessages(int page)
        {
            getList("GetAllMessages", page.ToString(), "Messages", page);
        }

        public void GetListOfDeleted(int page)
        {
            getList("GetAllDeletedMessages", page.ToString(), "Deleted", page);
        }

        public void GetListOfSearch(int page)
        {
            // The page number travels as the fifth string, after the four search fields.
            getList("GetAllSearchMessages", new List<string> { searchfirstName, searchlastName, searchDob, searchDesc, page.ToString() }, "Search", page);
        }

        /// <summary>
        /// Another page of what the list shows.
        /// </summary>
        public void ShowPage(int page)
        {
            // MessageType was set by the last getList. Any unrecognised value loads results.
            switch (MessageType)
            {
                case "Messages":
                    GetListOfMessages(page);
                    break;
                case "Deleted":
                    GetListOfDeleted(page);
                    break;
                case "Search":
                    GetListOfSearch(page);
                    break;
                default:
                    GetListOfPatients(page);
                    break;
            }
        }

        /// <summary>
        /// Shows the text of a result (MessageID 0) or message and marks it read.
        /// </summary>
        public void ReadResult(Patient row)
        {
            // A MessageID of 0 marks a result row, which is fetched and marked by its ResultID
            // instead.
            if (row.MessageID == 0)
            {
                ReceiveResultText(ConfigClass.client.requestReplyMessage("GetResultText", row.ResultID).ToString());
                ConfigClass.client.sendMessage("MarkResultAsRead", row.ResultID);
            }
            else
            {
                ReceiveResultText(ConfigClass.client.requestReplyMessage("GetMessageText", row.MessageID).ToString());
                ConfigClass.client.sendMessage("MarkMessageAsRead", row.MessageID);
            }
            ReceiveFullName(row.Name);
            // Updates the row in place, so the list shows it as read without being reloaded.
            row.IsRead = "1";
            row.ReadFlag = Patient.getReadMessageIcon(true);
        }

        public void GetTotalNumbers()
        {
            // Three separate requests, one for each total.
            TotalResults = ConfigClass.client.requestReplyMessage("GetTotalResults", "").ToString();
            TotalPatients = ConfigClass.client.requestReplyMessage("GetTotalPatients", "").ToString();
            TotalMessages = ConfigClass.client.requestReplyMessage("GetTotalMessages", "").ToString();
        }

        /// <summary>
        /// The size of the service's database, in MB.
        /// </summary>
        public void GetStorageCapacity()
        {
            StorageCapacity = ConfigClass.client.requestReplyMessage("GetDBStorage", "").ToString();
        }

        public void GetStorageLimit()
        {
            StorageLimit = ConfigClass.client.requestReplyMessage("GetDBStorageLimit", "").ToString();
        }

        public void GetStorageOn()
        {
            // The comparison is case-sensitive, so a reply of "true" leaves storage off.
            StorageOn = ConfigClass.client.requestReplyMessage("GetStorageOn", "").ToString() == "True";
        }

        public void GetDaysToKeepResults()
        {
            // If the reply does not parse as an integer, the last known value is kept, so a bad
            // reply after 90 still leaves 90.
            serverDaysToKeep = toInt(ConfigClass.client.requestReplyMessage("GetDBDaysToKeep", ""), serverDaysToKeep);
            // A server value of 90 selects index 3. A value of 45 matches no choice and gives -1.
            DaysToKeepResults = SetDaysToKeepResults(serverDaysToKeep);
        }

        /// <summary>
        /// The days of the choice made, or the service's own value when none of the choices is made.
        /// </summary>
        public int GetSaveDaysToKeepResults()
        {
            // Index 3 gives 90 days. Index -1 gives back the service's value, for example 45, so
            // saving without a choice keeps it unchanged.
            return DaysToKeepResults >= 0 && DaysToKeepResults < daysToKeep.Length ? daysToKeep[DaysToKeepResults] : serverDaysToKeep;
        }

        /// <summary>
        /// The choice for a number of days; -1 (none) when no choice keeps that long.
        /// </summary>
        public int SetDaysToKeepResults(int days)
        {
            // Array.IndexOf returns -1 when the days are not in daysToKeep. A value of -1 days
            // maps to index 0, "Keep all results".
            return Array.IndexOf(daysToKeep, days);
        }

        /// <summary>
        /// Shared by the four list requests. data is a page string, or the search list with the
        /// page appended.
        /// </summary>
        private void getList(string requestType, object data, string type, int page)
        {
            TurnOnBusySpinner("Visible");
            // A reply that is not a JArray leaves rows null.
            JArray rows = ConfigClass.client.requestReplyMessage(requestType, data) as JArray;
            // pageNumber and MessageType are set before ListOfPatientResults.
            // PatientResultsViewModel reads pageNumber when that list changes, so it sees the new
            // page.
            pageNumber = page;
            MessageType = type;
            // Each element of the array is converted to a string before CreatePatients builds the
            // rows.
            ListOfPatientResults = Patient.CreatePatients(rows == null ? null : rows.ToObject<List<string>>());
            TurnOnBusySpinner("Hidden");
        }

        private void keepPageWithin(bool firstPage)
        {
            // Requesting the first page, or a page below 1, gives page 1.
            if (firstPage || pageNumber < 1)
            {
                pageNumber = 1;
            }
            else if (pageNumber > PageCount)
            {
                // Clamps to the last page, for example from 7 down to a count of 4.
                pageNumber = PageCount;
            }
        }

        /// <summary>
        /// Parses the reply's text, so "7" gives 7, while null or "abc" gives otherwise.
        /// </summary>
        private static int toInt(object reply, int otherwise)
        {
            int value;
            return reply != null && int.TryParse(reply.ToString(), out value) ? value : otherwise;
        }
    }
}
