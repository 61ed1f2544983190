/*
 * Drives HL7Parser and PITParser directly by assigning rawContents, so no file is read. The getAll
 * methods split the raw text into per-patient records: PIT records start at "100 Start Patient",
 * and HL7 messages start at an MSH segment. processMessage then fills the parser's public fields
 * from one record. The same parser is reused across records, so every field a later record lacks
 * must come back empty, not carried over.
 */
using System;
using qualavex.agent.net.service.messaging.hl7parser;
using qualavex.agent.net.service.messaging.PITParser;
using Xunit;

namespace qualavex.agent.net.service.Tests
{
    /// <summary>
    /// The parsers' rules, on their own: a parser made for a file that does not exist reads nothing.
    /// </summary>
    public class ParserTests
    {
        /// <summary>
        /// The parsers end each result line with the platform newline, not the CRLF of the input.
        /// </summary>
        private static readonly string nl = Environment.NewLine;

        [Fact]
        public void PitRecordsGiveNamesDatesAndOnlyTheirOwnResultLines()
        {
            PITParser parser = new PITParser("no such file.pit");
            // The header line before the first "100" record is dropped, and the Reported value has
            // two spaces between date and time.
            parser.rawContents = "header line\r\n" + ResultFiles.PitRecord("Smith, John Paul", "05/03/1980", "Thyroid", "04/12/2026  10:15:00", "TSH ~SBLD~2.1~EBLD~")
                + ResultFiles.PitRecord("Jones, Anna", "01/01/1960", "Lipids", "05/12/2026  11:00:00", "LDL 3.0", "HDL 1.301");
            parser.getAllPITMessages();
            Assert.Equal(2, parser.PITMessages.Count);

            parser.processMessage(parser.PITMessages[0]);
            // The name before the comma is the last name, the next word the first name, and the
            // rest the middle name.
            Assert.Equal(new[] { "John", "Paul", "Smith" }, new[] { parser.firstName, parser.middleName, parser.lastName });
            Assert.Equal(new DateTime(1980, 3, 5), parser.dateOfBirth);
            Assert.Equal(new DateTime(2026, 12, 4, 10, 15, 0), parser.receivedDate);
            Assert.Equal("Thyroid", parser.description);
            // The "301" code is stripped but the space after it is kept, and ~SBLD~/~EBLD~ become
            // \H\ and \N\.
            Assert.Equal(" TSH \\H\\2.1\\N\\" + nl, parser.result);

            parser.processMessage(parser.PITMessages[1]);
            Assert.Equal(new[] { "Anna", "", "Jones" }, new[] { parser.firstName, parser.middleName, parser.lastName });
            // The second record's result holds only its own two 301 lines, and the single given
            // name leaves the middle name empty.
            Assert.Equal(" LDL 3.0" + nl + " HDL 1.301" + nl, parser.result);
        }

        [Fact]
        public void PitMiddleNameIsWhatFollowsTheFirstNameWhateverTheLengths()
        {
            PITParser parser = new PITParser("no such file.pit");
            // processMessage also accepts a lone record line without a preceding split.
            parser.processMessage("100 Start Patient: Smith, Jo Elizabeth Anne" + nl);
            Assert.Equal(new[] { "Jo", "Elizabeth Anne" }, new[] { parser.firstName, parser.middleName });
        }

        [Fact]
        public void PitFileWithoutLineBreaksIsRefused()
        {
            PITParser parser = new PITParser("no such file.pit");
            parser.rawContents = "100 Start Patient: Smith, John";
            // Assert.Throws requires exactly System.Exception, not a subclass.
            Assert.Throws<Exception>(() => parser.getAllPITMessages());
        }

        [Fact]
        public void Hl7MessagesStartAtMshAndKeepTheLastFormattedTextObservation()
        {
            HL7Parser parser = new HL7Parser("no such file.hl7");
            // The text before the first MSH is dropped, and the extra FT observation after the
            // first message belongs to that message. The second message has its FT observation
            // removed and its test code reduced to a single component.
            parser.rawContents = "junk before\r" + ResultFiles.Hl7Message("20261201093000", "Smith", "John", "Paul", "19800305", "FBC^Full blood count", "first")
                + "OBX|3|FT|||second\r" + ResultFiles.Hl7Message("20261202093000", "Doe", "Jane", "", "19751224", "LFT", "other").Replace("OBX|2|FT|||other\r", "").Replace("LFT^L", "LFT");
            parser.getAllMSHMessages();
            Assert.Equal(2, parser.MSHMessages.Count);

            parser.processMessage(parser.MSHMessages[0]);
            Assert.Equal(new[] { "John", "Paul", "Smith" }, new[] { parser.firstName, parser.middleName, parser.lastName });
            Assert.Equal(new DateTime(1980, 3, 5), parser.dateOfBirth);
            Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0), parser.receivedDate);
            // The description joins the first two OBR test components with a space and drops the
            // trailing "L".
            Assert.Equal("FBC Full blood count", parser.description);
            // The later FT observation replaces the earlier one, and the TX observation is never
            // taken.
            Assert.Equal("second", parser.result);

            // A message without a full test code or a formatted-text observation has no description
            // or text, not the previous message's.
            parser.processMessage(parser.MSHMessages[1]);
            Assert.Equal("", parser.description);
            Assert.Equal("", parser.result);
        }

        [Fact]
        public void Hl7NameWithoutAMiddleComponentHasAnEmptyMiddleName()
        {
            HL7Parser parser = new HL7Parser("no such file.hl7");
            // Removing the final "^" leaves PID-5 with only the family and given components.
            parser.rawContents = ResultFiles.Hl7Message("20261201093000", "Verifier", "Val", "", "19700101", "FBC^Full blood count", "text").Replace("Verifier^Val^", "Verifier^Val");
            parser.getAllMSHMessages();
            parser.processMessage(parser.MSHMessages[0]);
            Assert.Equal(new[] { "Val", "", "Verifier" }, new[] { parser.firstName, parser.middleName, parser.lastName });
        }

        [Fact]
        public void Hl7FileWithoutSegmentBreaksIsRefused()
        {
            HL7Parser parser = new HL7Parser("no such file.hl7");
            parser.rawContents = "MSH|^~\\&|LAB";
            // Segments are split on \r, so text with no \r is refused.
            Assert.Throws<Exception>(() => parser.getAllMSHMessages());
        }
    }
}
