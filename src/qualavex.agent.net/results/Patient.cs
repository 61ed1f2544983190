/*
 * Turns pipe-delimited result records from the server into Patient objects for a results view.
 * CreatePatients splits each record, picks a read or unread icon, parses the receive date and the
 * three ids, and joins the name parts. Only IsRead and ReadFlag can change after construction,
 * while the other values are fixed by the constructor. A failure outside the per-record handling
 * resets the results window held by WindowsHelper and warns the user.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using qualavex.agent.net.config;
using qualavex.agent.net.logging;
using qualavex.agent.net.Properties;

namespace qualavex.agent.net.results
{
    public class Patient
    {
        /// <summary>
        /// Read as en-AU, whose date and time separators are "/" and ":", as the server writes
        /// them.
        /// </summary>
        private const string dateFormat = "dd/MM/yyyy HH:mm:ss";
        private const string dobDateFormat = "dd/mm/yyyy";
        private ImageSource readFlag;
        private string name;
        private string description;
        private string filename;
        private DateTime receivedate;
        private string size;
        private String dateofbirth;
        private int pid;
        private int rid;
        private int mid;

        /// <summary>
        /// Raw text of field 6, kept alongside the icon derived from it.
        /// </summary>
        private string isRead;

        /// <summary>
        /// Each record needs at least 12 fields: 0, 11 and 1 make the name, then 2 description, 3
        /// filename, 4 receive date, 5 size, 6 read flag, 7 birth date or "N/A", 8 patient id, 9
        /// result id, 10 message id. A record that fails is logged and skipped; a null list gives
        /// an empty list and the server-busy notice.
        /// </summary>
        public static ObservableCollection<Patient> CreatePatients(List<string> listOfPatientResults)
        {
            try
            {
                var patients = new ObservableCollection<Patient>();
                foreach (string record in listOfPatientResults)
                {
                    // A record that cannot be read is logged and skipped, and the others are kept.
                    try
                    {
                        var fields = record.Split('|');
                        ImageSource readIcon;
                        // Only exactly "0" gives the unread icon. Any other text, including an
                        // empty field, gives the read icon.
                        if (fields[6] == "0")
                        {
                            readIcon = getReadMessageIcon(false);
                        }
                        else
                        {
                            readIcon = getReadMessageIcon(true);
                        }

                        // ParseExact needs a two-digit day and month, a four-digit year and
                        // 24-hour time. A field in any other layout throws, and the record is
                        // skipped.
                        DateTime receiveDate = DateTime.ParseExact(fields[4], dateFormat, new System.Globalization.CultureInfo("en-AU"));
                        var dob = "";
                        if (fields[7] != "N/A")
                        {
                            // Keeps the first ten characters, dropping anything after the date
                            // part. A value shorter than ten characters throws, and the record is
                            // skipped.
                            dob = fields[7].Substring(0, 10);
                        }
                        else
                        {
                            dob = "N/A";
                        }

                        // Field 11 sits between fields 0 and 1 in the name. "A", "C" with field 11
                        // "B" give "A B C", and a blank field 11 trims to nothing, giving "A C"
                        // with one space.
                        if (fields[11].Trim() != "")
                        {
                            fields[11] = fields[11] + " ";
                        }
                        else
                        {
                            fields[11] = fields[11].Trim();
                        }

                        // Fields 8, 9 and 10 must be integers or the record is skipped. Field 8
                        // becomes PatientID, 9 ResultID and 10 MessageID.
                        patients.Add(new Patient(readIcon, fields[0] + " " + fields[11] + fields[1], fields[2], fields[3], receiveDate, fields[5],
                            dob, int.Parse(fields[8]), int.Parse(fields[9]), fields[6],int.Parse(fields[10])));
                    }
                    catch (Exception ex)
                    {
                        EventLoggingClass.LogMsg("Could not read a result record: " + ex.Message, "E");
                    }
                }

                return patients;
            }
            catch (Exception)
            {
                // Reached only by failures outside the per-record try. The results window is
                // closed and replaced in WindowsHelper by a new instance, the Win8 variant when
                // App.Metro is set, before the message appears.
                WindowsHelper.ViewResultsWindow.Close();

                if (App.Metro)
                {
                    WindowsHelper.ViewResultsWindow = new ViewPatientResults_Win8();
                }
                else
                {
                    WindowsHelper.ViewResultsWindow = new ViewPatientResults();    
                }
                MessageBox.Show("The result server is busy. Please restart the application.", "Server Busy", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return new ObservableCollection<Patient>();
            }
        }

        /// <summary>
        /// id is stored as PatientID and rid as ResultID, while mid becomes MessageID. isRead keeps
        /// the raw read flag text.
        /// </summary>
        public Patient(ImageSource read, string fullname, string desc, string fileName, DateTime receiveDate, string size, String dob, int id, int rid, string isRead,int mid)
        {
            readFlag = read;
            name = fullname;
            description = desc;
            filename = fileName;
            receivedate = receiveDate;
            this.size = size;
            dateofbirth = dob;
            this.rid = rid;
            pid = id;
            this.isRead = isRead;
            this.mid = mid;
        }
        public int MessageID { get { return mid; } }
        public string IsRead { get { return isRead; } set { isRead = value; } }
        public int ResultID { get { return rid; } }
        public int PatientID { get { return pid; } }
        public String DOB { get { return dateofbirth; } }
        public String Size { get { return size; } }
        public DateTime ReceiveDate { get { return receivedate; } }
        public String Filename { get { return filename; } }
        public ImageSource ReadFlag { get { return readFlag; } set { readFlag = value; } }
        public String Name { get { return name; } }
        public String Description { get { return description; } }

        public static ImageSource getReadMessageIcon(Boolean read)
        {
            // Each call builds a new ImageSource; the GDI bitmap it is copied from is deleted.
            System.Drawing.Bitmap image = read ? Resources.msg_rd : Resources.msg_unrd;

            System.IntPtr ptr = image.GetHbitmap(); //obtain the Hbitmap

            ImageSource bs = Imaging.CreateBitmapSourceFromHBitmap(ptr, System.IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            helper.Helper.DeleteObject(ptr);
            return bs;
        }
    }
}
