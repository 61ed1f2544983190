using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using qualavex.agent.net.service.Model;
using qualavex.agent.net.service.logging;
using qualavex.agent.net.service.dataAccess;
using qualavex.agent.net.service.config;
using qualavex.agent.net.service.helper;

namespace qualavex.agent.net.service.messaging.PITParser
{
    /// <summary>
    /// Parses a PIT file, where each patient record starts with a line beginning "100", and stores
    /// one Result per record. The constructor does the whole job, including deleting or moving the
    /// file.
    /// </summary>
    public class PITParser
    {
        public List<string> PITMessages { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
        public string lastName { get; set; }
        public DateTime dateOfBirth { get; set; }
        public string rawContents { get; set; }
        public string fileName { get; set; }
        public string description { get; set; }
        public string result { get; set; }
        public DateTime receivedDate { get; set; }
        public string fileSize { get; set; }

        /// <summary>
        /// Note the two spaces between date and time; the "Reported" value must match that spacing
        /// exactly. Both are read as en-AU, whose separators are "/" and ":", whatever the
        /// machine's culture.
        /// </summary>
        private string receiveDateFormatString = "dd/MM/yyyy  HH:mm:ss";
        private string dateOfBirthFormatString = "dd/MM/yyyy";

        public PITParser(string fileName)
        {
            if (File.Exists(fileName))
            {
                StreamReader readPITMessage;

                try
                {
                    readPITMessage = new StreamReader(fileName);
                    rawContents = readPITMessage.ReadToEnd();
                    readPITMessage.Close();

                    FileInfo tempFileInfo = new FileInfo(fileName);
                    this.fileName = tempFileInfo.Name;
                    fileSize = Math.Round(Helper.ConvertBytesToKiloBytes(tempFileInfo.Length), 0).ToString();
                    getAllPITMessages();

                    // Fields other than result are not reset between records; result starts empty
                    // for each record, so its text holds only that record's result lines.
                    foreach (string message in PITMessages)
                    {
                        processMessage(message);
                        saveToDb();
                        EDI_Service.tcpServer.sendAll("1", "DownloadCount");
                    }

                    // Deleted only after every record is saved, so a failure keeps the file for
                    // the Errors move.
                    File.Delete(tempFileInfo.FullName);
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
                    FileInfo mInfo = new FileInfo(fileName);
                    if (!File.Exists(errorDirNameString + "\\" + mInfo.Name))
                    {
                        mInfo.MoveTo(errorDirNameString + "\\" + mInfo.Name);
                    }
                    else
                    {
                        // A file of that name is already in Errors: both are kept, this one under a
                        // name that starts with the time.
                        mInfo.MoveTo(errorDirNameString + "\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + mInfo.Name);
                    }
                    
                    EventLoggingClass.LogMsg("Can't process PIT message into database. " + mInfo.Name + " has been moved into the errors directory: " + e.Message, "E", "S");
                    EDI_Service.ProcessMessage = false;
                }
            }
        }

        /// <summary>
        /// Same grouping as the HL7 parser, but a record starts only when a line begins with "100";
        /// lines before the first such line are dropped.
        /// </summary>
        public void getAllPITMessages()
        {
            int patientRecordCounter = 0;
            bool patientRecordFound = false;

            PITMessages = new List<string>();

            string[] lines = rawContents.Split('\r');

            if (lines.Length < 2)
            {
                throw new Exception("Cannot split PIT Message from its 100 header field.");
            }

            foreach (string line in lines)
            {
                string tmpStr = line;

                if (tmpStr.Length > 0)
                {
                    // #########################################
                    // ## Remove \n from the front of the line if it exists
                    // ## Its a left over from splitting on \r
                    // #########################################
                    if (tmpStr[0] == '\n')
                    {
                        tmpStr = tmpStr.Substring(1);
                    }
                }

                // #########################################
                // ## Patients record found (start of a new patient record)
                // #########################################
                if (tmpStr != "" && tmpStr.Length >= 3 && tmpStr.Substring(0, 3) == "100")
                {
                    patientRecordCounter++;
                    patientRecordFound = true;
                }

                // #########################################
                // ## someting went wrong in the previous message
                // ## There is an 100 but we didn't find 100 in this new message
                // ## The current message might contain extra \r that should have been removed
                // ## we will just contact the previous message to give us the entire message
                // #########################################
                if (PITMessages.Count > 0 && !patientRecordFound)
                {
                    PITMessages[patientRecordCounter - 1] = PITMessages[patientRecordCounter - 1] + tmpStr + Environment.NewLine;
                }
                else if (patientRecordCounter > 0)
                {
                    if (patientRecordFound)
                    {
                        // #####################################
                        // ## Add this new PITMessage 
                        // ## Don't add line if we didn't find the 100 segment
                        // ## If 100 is not found that means that this string is just garbage
                        // #####################################
                        PITMessages.Add(tmpStr + Environment.NewLine);
                        patientRecordFound = false;
                    }
                }
            }
        }

        /// <summary>
        /// Lines are recognised by field codes: 100 name, 104 birth date, 205 test name, 206 report
        /// time, 301 result text. The code tests are substring matches, so "301" inside any other
        /// line also adds it to the result.
        /// </summary>
        public void processMessage(string message)
        {
            string[] pitFileLines = message.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            result = "";

            foreach (string h in pitFileLines)
            {
                if (h.Contains("100 Start Patient"))
                {
                    // Expects "Last, First Middle" after the colon, e.g. "Smith, John Paul" gives
                    // last Smith, first John, middle Paul. A name with no comma throws.
                    string[] tmp = h.Split(':');
                    string[] tmp2 = tmp[1].Split(',');
                    lastName = tmp2[0].Trim();
                    tmp = tmp2[1].Trim().Split(' ');

                    if (tmp.Length > 1)
                    {
                        // Everything after the first name is the middle name.
                        middleName = tmp2[1].Trim().Substring(tmp[0].Length).Trim();
                    }
                    else
                    {
                        middleName = "";
                    }
                    firstName = tmp[0].Trim();
                }
                else if (h.Contains("104") && h.Contains("Birthdate:"))
                {
                    // Takes up to eleven characters after the first colon, enough for "
                    // dd/MM/yyyy"; a shorter line throws.
                    string tmp = h.Substring(h.IndexOf(":") + 1, 11).Trim();
                    dateOfBirth = DateTime.ParseExact(tmp, dateOfBirthFormatString, new System.Globalization.CultureInfo("en-AU"));
                }
                else if (h.Contains("205") && h.Contains("Name of Test"))
                {
                    description = h.Substring(h.IndexOf(":") + 1).Trim();
                }
                else if (h.Contains("206") && h.Contains("Reported"))
                {
                    string tmp = h.Substring(h.IndexOf(":") + 1).Trim();
                    receivedDate = DateTime.ParseExact(tmp, receiveDateFormatString, new System.Globalization.CultureInfo("en-AU"));
                }
                else if (h.Contains("301"))
                {
                    string tmp = h;
                    // Only the field code is removed; "301" inside the value stays.
                    tmp = tmp.Remove(tmp.IndexOf("301"), 3);
                    // Bold markers become HL7 highlight escapes, so PIT results are stored in the
                    // same escaped text form as HL7 results.
                    tmp = tmp.Replace("~SBLD~", @"\H\");
                    tmp = tmp.Replace("~EBLD~", @"\N\");
                    result = result + tmp + Environment.NewLine;
                }

            }
        }

        /// <summary>
        /// Same patient matching as the HL7 parser: an exact match on names and birth date, or a
        /// new patient created first.
        /// </summary>
        public void saveToDb()
        {
            JallaLixEntities context = new JallaLixEntities(DBUtil.entityConnectionString);
            int returnPatId = 0;
            bool patientFound = DBUtil.checkPatientExist(firstName, middleName, lastName, dateOfBirth, out returnPatId);
            Result result1 = new Result();

            if (!patientFound)
            {
                Patient patient = new Patient();
                patient.FirstName = firstName;
                patient.MiddleName = middleName;
                patient.LastName = lastName;
                patient.Dob = dateOfBirth;
                context.Patients.AddObject(patient);
                context.SaveChanges();
                result1.pid = patient.id;
            }
            else
            {
                result1.pid = returnPatId;
            }

            result1.ReceiveDate = receivedDate;
            result1.ResultText = result;
            result1.ReadFlag = "0";
            result1.DeleteFlag = "0";
            result1.Description = description;
            result1.Filename = fileName;
            result1.Size = fileSize + " KB";
            context.Results.AddObject(result1);
            context.SaveChanges();
            context.Connection.Close();
        }
    }
}
