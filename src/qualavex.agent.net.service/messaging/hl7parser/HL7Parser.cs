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
        public string hl7Vesrion { get; set; }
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

                    FileInfo tempFileInfo = new FileInfo(fileName);
                    this.fileName = tempFileInfo.Name;
                    this.fileSize = Math.Round(Helper.ConvertBytesToKiloBytes(tempFileInfo.Length), 0).ToString();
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
                    
                    EventLoggingClass.LogMsg("Can't process HL7 message into database. " + mInfo.Name + " has been moved into the errors directory: " + e.Message, "E", "S");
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

            string[] messages = this.rawContents.Split('\r');

            // A file with no carriage return is rejected outright, which moves it to Errors.
            if (messages.Length < 2)
            {
                throw new Exception("Cannot split HL7 Message from its headers in HL7Parser");
            }

            foreach (string tmp in messages)
            {
                string tmpStr = tmp;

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
                // ## Start of another message, count if we have new segment 
                // ## MSH for more than one message (patient ) in the hl7 file
                // #########################################
                if (tmpStr.StartsWith("MSH"))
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
                    this.MSHMessages[mshCount - 1] = this.MSHMessages[mshCount - 1] + tmpStr + Environment.NewLine;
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
                        this.MSHMessages.Add(tmpStr + Environment.NewLine);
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
            foreach (string h in hl7FileLines)
            {
                string[] lineParts = h.Split('|');
                switch (lineParts[0])
                {
                    case "MSH":
                       
                        receivedDate = DateTime.ParseExact(lineParts[6], receiveDateFormatString, null);
                        hl7Vesrion = lineParts[11];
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
                       
                        string[] obrTemp = lineParts[4].Split('^');
                        // The first two components make the description; shorter values leave it
                        // empty.
                        if (obrTemp.Length > 1)
                        {
                            this.description = obrTemp[0] + " " + obrTemp[1];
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
            int returnPatId = 0;
            bool patientFound = DBUtil.checkPatientExist(this.firstName, this.middleName, this.lastName, this.dateOfBirth, out returnPatId);
            Result result1 = new Result();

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
                result1.pid = patient.id;
            }
            else
            {
                result1.pid = returnPatId;
            }

            result1.ReceiveDate = this.receivedDate;
            result1.ResultText = this.result;
            result1.ReadFlag = "0";
            result1.DeleteFlag = "0";
            result1.Description = this.description;
            result1.Filename = this.fileName;
            result1.Size = this.fileSize + " KB";

            context.Results.AddObject(result1);
            context.SaveChanges();
            context.Connection.Close();
        }
    }
}
