/*
 * Builds result files in the two forms the service reads: HL7 messages whose segments end with \r,
 * and PIT records made of numbered lines ending with CRLF. All() bundles five such files, which
 * DatabaseTests relies on for its counts: five results for four patients, one plain-text message
 * and one unreadable HL7 file.
 */
namespace qualavex.agent.net.service.Tests
{
    /// <summary>
    /// Small result files in the forms the service reads.
    /// </summary>
    public static class ResultFiles
    {
        public static string Hl7Message(string received, string family, string given, string middle, string dob, string test, string text)
        {
            // The received value fills MSH-7, the name fills PID-5 as family^given^middle, and dob
            // fills PID-7. The test code gets a trailing "^L" component. Only the second OBX, of
            // type FT, carries the text; the TX one is there to be ignored.
            return "MSH|^~\\&|LAB|SITE|AGENT|PRACTICE|" + received + "||ORU^R01|1|P|2.3\r"
                + "PID|1||1001||" + family + "^" + given + "^" + middle + "||" + dob + "|U\r"
                + "OBR|1|||" + test + "^L\r"
                + "OBX|1|TX|||not kept\r"
                + "OBX|2|FT|||" + text + "\r";
        }

        public static string PitRecord(string name, string birthdate, string test, string reported, params string[] lines)
        {
            string record = "100 Start Patient: " + name + "\r\n104 Birthdate: " + birthdate + "\r\n205 Name of Test: " + test
                + "\r\n206 Reported: " + reported + "\r\n";
            foreach (string line in lines)
            {
                record += "301 " + line + "\r\n";
            }
            return record;
        }

        /// <summary>
        /// Two HL7 files (Jane Doe's with two messages), a PIT file with two records, a message and a
        /// broken HL7 file.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> All()
        {
            // Jane Doe's two messages share one file, and thyroid.pit holds two PIT records.
            // note.txt is neither HL7 nor PIT and is filed as a message.
            return new System.Collections.Generic.Dictionary<string, string>
            {
                { "john.hl7", Hl7Message("20261201093000", "Smith", "John", "Paul", "19800305", "FBC^Full blood count", "Haemoglobin normal") },
                { "jane.hl7", Hl7Message("20261202100000", "Doe", "Jane", "Ann", "19751224", "LFT^Liver function", "ALT raised")
                    + Hl7Message("20261203100000", "Doe", "Jane", "Ann", "19751224", "UEC^Kidney function", "Normal") },
                { "thyroid.pit", PitRecord("Brown, Alice May", "12/07/1990", "Thyroid", "04/12/2026  10:15:00", "TSH 2.1 ~SBLD~normal~EBLD~")
                    + PitRecord("Green, Bob", "01/01/1960", "Lipids", "05/12/2026  11:00:00", "LDL 3.0") },
                { "note.txt", "Clinic closed on Friday." },
                { "broken.hl7", "no segments here" }
            };
        }
    }
}
