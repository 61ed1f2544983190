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

                    FileInfo fileInfo = new FileInfo(fileName);
                    this.fileName = fileInfo.Name;
                    fileSize = Math.Round(Helper.ConvertBytesToKiloBytes(fileInfo.Length), 0).ToString();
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
                    File.Delete(fileInfo.FullName);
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
                    FileInfo fileInfo = new FileInfo(fileName);
                    if (!File.Exists(errorDirNameString + "\\" + fileInfo.Name))
                    {
                        fileInfo.MoveTo(errorDirNameString + "\\" + fileInfo.Name);
                    }
                    else
                    {
                        // A file of that name is already in Errors: both are kept, this one under a
                        // name that starts with the time.
                        fileInfo.MoveTo(errorDirNameString + "\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + fileInfo.Name);
                    }
                    
                    EventLoggingClass.LogMsg("Can't process PIT message into database. " + fileInfo.Name + " has been moved into the errors directory: " + e.Message, "E", "S");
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
                string currentLine = line;

                if (currentLine.Length > 0)
                {
                    // #########################################
                    // ## Remove \n from the front of the line if it exists
                    // ## Its a left over from splitting on \r
                    // #########################################
                    if (currentLine[0] == '\n')
                    {
                        currentLine = currentLine.Substring(1);
                    }
                }

                // #########################################
                // ## Patients record found (start of a new patient record)
                // #########################################
                if (currentLine != "" && currentLine.Length >= 3 && currentLine.Substring(0, 3) == "100")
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
                    PITMessages[patientRecordCounter - 1] = PITMessages[patientRecordCounter - 1] + currentLine + Environment.NewLine;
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
                        PITMessages.Add(currentLine + Environment.NewLine);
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

            foreach (string line in pitFileLines)
            {
                if (line.Contains("100 Start Patient"))
                {
                    // Expects "Last, First Middle" after the colon, e.g. "Smith, John Paul" gives
                    // last Smith, first John, middle Paul. A name with no comma throws.
                    string[] parts = line.Split(':');
                    string[] nameParts = parts[1].Split(',');
                    lastName = nameParts[0].Trim();
                    parts = nameParts[1].Trim().Split(' ');

                    if (parts.Length > 1)
                    {
                        // Everything after the first name is the middle name.
                        middleName = nameParts[1].Trim().Substring(parts[0].Length).Trim();
                    }
                    else
                    {
                        middleName = "";
                    }
                    firstName = parts[0].Trim();
                }
                else if (line.Contains("104") && line.Contains("Birthdate:"))
                {
                    // Takes up to eleven characters after the first colon, enough for "
                    // dd/MM/yyyy"; a shorter line throws.
                    string fieldValue = line.Substring(line.IndexOf(":") + 1, 11).Trim();
                    dateOfBirth = DateTime.ParseExact(fieldValue, dateOfBirthFormatString, new System.Globalization.CultureInfo("en-AU"));
                }
                else if (line.Contains("205") && line.Contains("Name of Test"))
                {
                    description = line.Substring(line.IndexOf(":") + 1).Trim();
                }
                else if (line.Contains("206") && line.Contains("Reported"))
                {
                    string fieldValue = line.Substring(line.IndexOf(":") + 1).Trim();
                    receivedDate = DateTime.ParseExact(fieldValue, receiveDateFormatString, new System.Globalization.CultureInfo("en-AU"));
                }
                else if (line.Contains("301"))
                {
                    string fieldValue = line;
                    // Only the field code is removed; "301" inside the value stays.
                    fieldValue = fieldValue.Remove(fieldValue.IndexOf("301"), 3);
                    // Bold markers become HL7 highlight escapes, so PIT results are stored in the
                    // same escaped text form as HL7 results.
                    fieldValue = fieldValue.Replace("~SBLD~", @"\H\");
                    fieldValue = fieldValue.Replace("~EBLD~", @"\N\");
                    result = result + fieldValue + Environment.NewLine;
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
            int existingPatientId = 0;
            bool patientFound = DBUtil.checkPatientExist(firstName, middleName, lastName, dateOfBirth, out existingPatientId);
            Result newResult = new Result();

            if (!patientFound)
            {
                Patient patient = new Patient();
                patient.FirstName = firstName;
                patient.MiddleName = middleName;
                patient.LastName = lastName;
                patient.Dob = dateOfBirth;
                context.Patients.AddObject(patient);
                context.SaveChanges();
                newResult.pid = patient.id;
            }
            else
            {
                newResult.pid = existingPatientId;
            }

            newResult.ReceiveDate = receivedDate;
            newResult.ResultText = result;
            newResult.ReadFlag = "0";
            newResult.DeleteFlag = "0";
            newResult.Description = description;
            newResult.Filename = fileName;
            newResult.Size = fileSize + " KB";
            context.Results.AddObject(newResult);
            context.SaveChanges();
            context.Connection.Close();
        }
    }
}
