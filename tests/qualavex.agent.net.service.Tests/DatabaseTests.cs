/*
 * Exercises the service's result database through request packets sent by RunningService. Files
 * placed in Results before start are filed as rows, and unreadable ones are moved to
 * Results/Errors. Rows come back as pipe-separated strings, and the tests read fields by position:
 * 0 first name, 1 last name, 2 description, 3 file name, 4 received date, 6 read flag, 7 date of
 * birth, 9 result id, 10 message id, 11 middle name. Settings such as MaxDisplay are sent with
 * Tell, and the tests then check paging, counts, read and deleted flags, search, storage settings,
 * backup and start-up housekeeping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace qualavex.agent.net.service.Tests
{
    public class DatabaseTests
    {
        private static string[] Rows(RunningService service, string type, object data)
        {
            // ToObject is an instance method, so a request that times out (null reply) throws here
            // rather than yielding an empty array.
            return service.Request(type, data).ToObject<string[]>();
        }

        [Fact]
        public void FilesDroppedIntoResultsBecomeRowsAndBrokenOnesMoveToErrors()
        {
            using (RunningService service = new RunningService(null, ResultFiles.All()))
            {
                Assert.True(service.Request("Setup", "").Value<bool>());

                // broken.hl7 has no segment breaks, so it is the one file of ResultFiles.All that
                // cannot be filed.
                Assert.True(File.Exists(Path.Combine(service.Folder, "Results", "Errors", "broken.hl7")));
                Assert.Contains("broken.hl7 has been moved into the errors directory", service.Log);
                // Five results come from one message in john.hl7, two in jane.hl7 and two PIT
                // records. There are four distinct patients, and note.txt is the single message.
                Assert.Equal("5", service.Request("GetTotalResults", "").ToString());
                Assert.Equal("4", service.Request("GetTotalPatients", "").ToString());
                Assert.Equal("1", service.Request("GetTotalMessages", "").ToString());

                // A second broken file of the same name is kept beside the first.
                File.WriteAllText(Path.Combine(service.Folder, "Results", "broken.hl7"), "still no segments");
                service.Restart();
                // Both error files survive with their own contents, so the second one is stored
                // under another name rather than overwriting the first.
                Assert.Equal(new[] { "no segments here", "still no segments" }, Directory.GetFiles(Path.Combine(service.Folder, "Results", "Errors")).Select(File.ReadAllText).OrderBy(t => t));
            }
        }

        [Fact]
        public void BrowsesPagesTextsAndCounts()
        {
            // Under a culture whose date separator is a dot, PIT dates are read and the rows' dates
            // written in the form the client reads.
            using (RunningService service = new RunningService(null, ResultFiles.All(), "de_DE.UTF-8"))
            {
                string[] results = Rows(service, "GetAllResultsByPatient", "1");
                // Rows come newest received first, so the PIT record for Green leads and the
                // oldest HL7 message for Smith is last.
                Assert.Equal(new[] { "Green", "Brown", "Doe", "Doe", "Smith" }, results.Select(r => r.Split('|')[1]));
                string[] john = results[4].Split('|');
                // Index 4 holds the received date and index 7 the date of birth, both day first
                // and slash separated even under this culture. Index 5 is the size and index 6 the
                // unread flag 0.
                Assert.Equal(new[] { "John", "Smith", "FBC Full blood count", "john.hl7", "01/12/2026 09:30:00", "0 KB", "0", "05/03/1980 00:00:00" }, john.Take(8));
                // Index 10 is the message-id slot, 0 for a result row, and index 11 is the middle
                // name.
                Assert.Equal(new[] { "0", "Paul" }, john.Skip(10));
                Assert.Equal("Haemoglobin normal", service.Request("GetResultText", john[9]).ToString());
                string[] alice = results[1].Split('|');
                Assert.Equal(new[] { "Alice", "Brown", "Thyroid", "thyroid.pit", "04/12/2026 10:15:00" }, alice.Take(5));
                Assert.Equal("May", alice[11]);
                // The PIT markers ~SBLD~ and ~EBLD~ come back as the HL7 escapes \H\ and \N\, and
                // each result line starts with a space and ends with a platform newline.
                Assert.Equal(" TSH 2.1 \\H\\normal\\N\\" + Environment.NewLine, service.Request("GetResultText", alice[9]).ToString());

                string[] message = Rows(service, "GetAllMessages", "1").Single().Split('|');
                // Message rows have N/A in place of the first name and description, an empty last
                // name, and the file name at index 3. Index 10 is the id used to fetch the text.
                Assert.Equal(new[] { "N/A", "", "N/A", "note.txt" }, message.Take(4));
                Assert.Equal("Clinic closed on Friday.", service.Request("GetMessageText", message[10]).ToString());

                Assert.Equal(1, service.Request("GetPageCount", "Result").Value<int>());
                service.Tell("MaxDisplay", 2);
                // With five results and MaxDisplay 2, the page count is ceil(5/2) = 3, and page 3
                // holds only the fifth row.
                Assert.Equal(3, service.Request("GetPageCount", "Result").Value<int>());
                Assert.Equal(new[] { "Smith" }, Rows(service, "GetAllResultsByPatient", "3").Select(r => r.Split('|')[1]));

                Assert.Equal("5", service.Request("GetMessageCount", "GetResultUnreadCount").ToString());
                Assert.Equal("1", service.Request("GetMessageCount", "GetMessageUnreadCount").ToString());
                Assert.Equal("0", service.Request("GetMessageCount", "GetDeletedCount").ToString());
                // The total is the five results plus the one message.
                Assert.Equal("6", service.Request("GetTotalCount", "").ToString());
            }
        }

        [Fact]
        public void SearchFindsTheRowsThatMatchOneFieldWhateverTheOthers()
        {
            using (RunningService service = new RunningService(null, ResultFiles.All()))
            {
                // The search array holds first name, last name, date of birth, text and page
                // number. A lowercase last name matches Doe, and the newer of the two Doe results
                // comes first.
                string[] byLastName = Rows(service, "GetAllSearchMessages", "[\"\",\"doe\",\"\",\"\",\"1\"]");
                Assert.Equal(new[] { "UEC Kidney function", "LFT Liver function" }, byLastName.Select(r => r.Split('|')[2]));
                Assert.Equal(new[] { "Smith" }, Rows(service, "GetAllSearchMessages", "[\"\",\"\",\"05/03/1980\",\"\",\"1\"]").Select(r => r.Split('|')[1]));
                // With every field empty, nothing matches rather than everything.
                Assert.Empty(Rows(service, "GetAllSearchMessages", "[\"\",\"\",\"\",\"\",\"1\"]"));

                service.Tell("MaxDisplay", 1);
                // The page-count request omits the page number. The word matches the two
                // descriptions ending in "function", so MaxDisplay 1 gives 2 pages.
                Assert.Equal("2", service.Request("GetSearchPageCount", "[\"\",\"\",\"\",\"function\"]").ToString());
            }
        }

        [Fact]
        public void MarksResultsAndMessagesReadAndDeleted()
        {
            using (RunningService service = new RunningService(null, ResultFiles.All()))
            {
                // Index 9 of a result row and index 10 of a message row are the ids that the Mark
                // requests take.
                string rid = Rows(service, "GetAllResultsByPatient", "1")[0].Split('|')[9];
                string mid = Rows(service, "GetAllMessages", "1")[0].Split('|')[10];

                service.Tell("MarkResultAsRead", rid);
                service.Tell("MarkMessageAsRead", mid);
                // Index 6 of the first result row turns from 0 to 1 once it is read.
                Assert.Equal("1", Rows(service, "GetAllResultsByPatient", "1")[0].Split('|')[6]);
                Assert.Equal("4", service.Request("GetMessageCount", "GetResultUnreadCount").ToString());
                Assert.Equal("0", service.Request("GetMessageCount", "GetMessageUnreadCount").ToString());
                service.Tell("MarkResultAsUnRead", rid);
                service.Tell("MarkMessageAsUnRead", mid);
                Assert.Equal("5", service.Request("GetMessageCount", "GetResultUnreadCount").ToString());
                Assert.Equal("1", service.Request("GetMessageCount", "GetMessageUnreadCount").ToString());

                service.Tell("MarkResultAsDeleted", rid);
                service.Tell("MarkMessageAsDeleted", mid);
                Assert.Equal(4, Rows(service, "GetAllResultsByPatient", "1").Length);
                Assert.Empty(Rows(service, "GetAllMessages", "1"));
                string[] deleted = Rows(service, "GetAllDeletedMessages", "1");
                // In the deleted view a result row has its id at 9 and 0 at 10, and a message row
                // the reverse, which lets the client tell them apart.
                Assert.Equal(new[] { rid + "|0", "0|" + mid }, deleted.Select(r => string.Join("|", r.Split('|').Skip(9).Take(2))));
                Assert.Equal("2", service.Request("GetMessageCount", "GetDeletedCount").ToString());

                service.Tell("MarkResultAsUnDeleted", rid);
                service.Tell("MarkMessageAsUnDeleted", mid);
                Assert.Empty(Rows(service, "GetAllDeletedMessages", "1"));
                Assert.Equal("6", service.Request("GetTotalCount", "").ToString());
            }
        }

        [Fact]
        public void TheDeletedViewHasAPageForEveryDeletedMessage()
        {
            using (RunningService service = new RunningService(null, new Dictionary<string, string> { { "first.txt", "First." }, { "second.txt", "Second." } }))
            {
                foreach (string row in Rows(service, "GetAllMessages", "1"))
                {
                    service.Tell("MarkMessageAsDeleted", row.Split('|')[10]);
                }
                service.Tell("MaxDisplay", 1);
                // With two deleted messages and one row per page, the deleted view has 2 pages.
                Assert.Equal(2, service.Request("GetPageCount", "Deleted").Value<int>());
                Assert.Single(Rows(service, "GetAllDeletedMessages", "2"));
            }
        }

        [Fact]
        public void ReportsStorageSavesItsSettingsAndBacksUp()
        {
            using (RunningService service = new RunningService(null, ResultFiles.All()))
            {
                Assert.True(double.Parse(service.Request("GetDBStorage", "").ToString()) > 0);
                Assert.Equal("4000", service.Request("GetDBStorageLimit", "").ToString());
                Assert.Equal("-1", service.Request("GetDBDaysToKeep", "").ToString());
                Assert.Equal("True", service.Request("GetStorageOn", "").ToString());

                // The data is the storage flag and the days to keep, separated by a pipe. The days
                // are also written to the exe.config key DaysToKeepResults.
                service.Tell("SaveDBSettings", "true|30");
                Assert.Equal("30", service.Request("GetDBDaysToKeep", "").ToString());
                Assert.Equal("30", service.Setting("DaysToKeepResults"));

                Assert.Equal("True", service.Request("BackupDatabase", "").ToString());
                // The backup is named after today's date in yyyyMMdd form, under Database/Backups.
                Assert.True(File.Exists(Path.Combine(service.Folder, "Database", "Backups", "Backup_" + DateTime.Now.ToString("yyyyMMdd") + ".sdf")));

                service.Tell("SaveDBSettings", "false|0");
                Assert.Equal("False", service.Request("GetStorageOn", "").ToString());
                // Turning storage off is written to the Storage key in lower case.
                Assert.Equal("false", service.Setting("Storage"));
            }
        }

        [Fact]
        public void HousekeepingRemovesResultsOlderThanTheDaysToKeepAtStart()
        {
            Dictionary<string, string> results = new Dictionary<string, string>
            {
                { "old.hl7", ResultFiles.Hl7Message("20200101080000", "Old", "Olive", "O", "19500101", "FBC^Full blood count", "old") },
                { "new.hl7", ResultFiles.Hl7Message(DateTime.Now.ToString("yyyyMMddHHmmss"), "New", "Nina", "N", "19900101", "FBC^Full blood count", "new") }
            };
            using (RunningService service = new RunningService(null, results))
            {
                Assert.Equal("2", service.Request("GetTotalResults", "").ToString());
                // The setting is written to the config file while the service runs and only takes
                // effect at the next start.
                service.SetSettings(new Dictionary<string, string> { { "DaysToKeepResults", "30" } });

                service.Restart();

                Assert.Equal(new[] { "Nina" }, Rows(service, "GetAllResultsByPatient", "1").Select(r => r.Split('|')[0]));
                // The old result is gone from the view and does not appear in the deleted count,
                // so housekeeping removes it outright instead of marking it deleted.
                Assert.Equal("0", service.Request("GetMessageCount", "GetDeletedCount").ToString());
            }
        }
    }
}
