using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using qualavex.agent.net.service.Model;
using qualavex.agent.net.service.logging;
using qualavex.agent.net.service.dataAccess;
using qualavex.agent.net.service.config;
using qualavex.agent.net.service.helper;


namespace qualavex.agent.net.service.messaging.hl7parser
{
    /// <summary>
    /// Parses one HL7 file that may hold several messages, each starting at an MSH segment, and
    /// stores one Result per message. The constructor does the whole job, including deleting or
    /// moving the file.
    /// </summary>
    public class HL7Parser
    {
        public List<string> MSHMessages { get; set; }
        public string hl7Version { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
        public string lastName { get; set; }
        public DateTime dateOfBirth { get; set; }
        public string rawContents { get; set; }
        public string fileName { get; set; }
        public string description { get; set; }
        public string result { get; set; }
        public DateTime receivedDate { get; set; }
        /// <summary>
        /// Kilobytes as a rounded whole-number string; " KB" is appended when saving.
        /// </summary>
        public string fileSize { get; set; }

        /// <summary>
        /// MSH-7 form, e.g. "20230105143000"; a value with a time zone or fewer digits fails
        /// ParseExact and sends the file to Errors.
        /// </summary>
        private string receiveDateFormatString = "yyyyMMddHHmmss";
        private string dateOfBirthFormatString = "yyyyMMdd";

        public HL7Parser(string fileName)
        {
            if (File.Exists(fileName))
            {
                StreamReader readHl7Message;

                try
                {
                    readHl7Message = new StreamReader(fileName);
                    this.rawContents = readHl7Message.ReadToEnd();
                    readHl7Message.Close();

                    FileInfo fileInfo = new FileInfo(fileName);
                    this.fileName = fileInfo.Name;
                    this.fileSize = Math.Round(Helper.ConvertBytesToKiloBytes(fileInfo.Length), 0).ToString();
                    this.getAllMSHMessages();

                    // Each message is saved as it is processed; a failure partway leaves earlier
                    // rows in the database while the whole file moves to Errors, so reprocessing
                    // it would duplicate them.
                    foreach (string message in this.MSHMessages)
                    {
                        // Fields persist between messages on this instance, so a message missing a
                        // segment keeps the previous message's value; processMessage clears the
                        // description and result text, which belong to one message alone.
                        this.processMessage(message);
                        this.saveToDb();
                        EDI_Service.tcpServer.sendAll("1", "DownloadCount");
                    }

                    // ## delete file to avoid recreating the messages causing repeat duplicates in the database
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
                    
                    EventLoggingClass.LogMsg("Can't process HL7 message into database. " + fileInfo.Name + " has been moved into the errors directory: " + e.Message, "E", "S");
                    EDI_Service.ProcessMessage = false;
                }
            }
        }

        /// <summary>
        /// Splits on carriage returns, the HL7 segment separator, and groups segments into
        /// messages: a line starting "MSH" starts a new entry, later lines are appended to it,
        /// and lines before the first MSH are dropped.
        /// </summary>
        public void getAllMSHMessages()
        {
            int mshCount = 0;
            bool mshFound = false;

            this.MSHMessages = new List<string>();

            string[] lines = this.rawContents.Split('\r');

            // A file with no carriage return is rejected outright, which moves it to Errors.
            if (lines.Length < 2)
            {
                throw new Exception("Cannot split HL7 Message from its headers in HL7Parser");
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
                // ## Start of another message, count if we have new segment 
                // ## MSH for more than one message (patient ) in the hl7 file
                // #########################################
                if (currentLine.StartsWith("MSH"))
                {
                    mshCount++;
                    mshFound = true;
                }

                // #########################################
                // ## someting went wrong in the previous message
                // ## There is an MSH but we didn't find MSH in this new message
                // ## The current message might contain extra \r that should have been removed
                // ## we will just contact the previous message to give us the entire message
                // #########################################
                if (this.MSHMessages.Count > 0 && !mshFound)
                {
                    // The index follows the MSH count, which equals the list size because each MSH
                    // adds exactly one entry.
                    this.MSHMessages[mshCount - 1] = this.MSHMessages[mshCount - 1] + currentLine + Environment.NewLine;
                }
                else if (mshCount > 0)
                {
                    // #####################################
                    // ## Add this new message 
                    // ## Don't add line if we didn't find the MSH segment
                    // ## If MSH is not found that means that this string is just garbage
                    // #####################################
                    if (mshFound)
                    {
                        this.MSHMessages.Add(currentLine + Environment.NewLine);
                        mshFound = false;
                    }
                }
            }
        }
        /// <summary>
        /// Field indexes come from splitting on '|'. In MSH the separator itself is field 1, so
        /// lineParts[6] is MSH-7 (date/time) and lineParts[11] is MSH-12 (version). Any missing
        /// field throws and fails the whole file.
        /// </summary>
        public void processMessage(string message)
        {
            string[] hl7FileLines = message.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            description = "";
            result = "";
            foreach (string line in hl7FileLines)
            {
                string[] lineParts = line.Split('|');
                switch (lineParts[0])
                {
                    case "MSH":
                       
                        receivedDate = DateTime.ParseExact(lineParts[6], receiveDateFormatString, null);
                        hl7Version = lineParts[11];
                        break;

                    case "PID":

                        // PID-5 is family^given^middle; the middle component is optional.
                        string[] nameParts = lineParts[5].Split('^');
                        firstName = nameParts[1];
                        middleName = nameParts.Length > 2 ? nameParts[2] : "";
                        lastName = nameParts[0];
                        dateOfBirth = DateTime.ParseExact(lineParts[7], dateOfBirthFormatString, null);
                        break;

                    case "OBR":
                       
                        string[] orderCodeParts = lineParts[4].Split('^');
                        // The first two components make the description; shorter values leave it
                        // empty.
                        if (orderCodeParts.Length > 1)
                        {
                            this.description = orderCodeParts[0] + " " + orderCodeParts[1];
                        }
                        break;

                    case "OBX":
                        
                        // Only formatted-text (FT) observations are kept, and a later FT segment
                        // replaces an earlier one.
                        if (lineParts[2] == "FT")
                        {
                            result = lineParts[5];
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reuses an existing patient only on an exact match of all four details; otherwise a new
        /// patient is saved first so its generated id can be assigned to the result.
        /// </summary>
        public void saveToDb()
        {
            JallaLixEntities context = new JallaLixEntities(DBUtil.entityConnectionString);
            int existingPatientId = 0;
            bool patientFound = DBUtil.checkPatientExist(this.firstName, this.middleName, this.lastName, this.dateOfBirth, out existingPatientId);
            Result newResult = new Result();

            if (!patientFound)
            {
                // ## Patient is either new or slightly diffrent sp create new patient
                Patient patient = new Patient();
                patient.FirstName = this.firstName;
                patient.MiddleName = this.middleName;
                patient.LastName = this.lastName;
                patient.Dob = this.dateOfBirth;
                context.Patients.AddObject(patient);
                context.SaveChanges();
                newResult.pid = patient.id;
            }
            else
            {
                newResult.pid = existingPatientId;
            }

            newResult.ReceiveDate = this.receivedDate;
            newResult.ResultText = this.result;
            newResult.ReadFlag = "0";
            newResult.DeleteFlag = "0";
            newResult.Description = this.description;
            newResult.Filename = this.fileName;
            newResult.Size = this.fileSize + " KB";

            context.Results.AddObject(newResult);
            context.SaveChanges();
            context.Connection.Close();
        }
    }
}
