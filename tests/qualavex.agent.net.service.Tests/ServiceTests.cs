/*
 * Drives the running service end to end through the RunningService helper, which each test opens
 * in a using block. A test sends a named message with Request and asserts on its JToken reply, or
 * sends one with Tell and checks the effect with a later Request. Other effects are checked
 * through the service's log text, its stored settings or files under its Folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace qualavex.agent.net.service.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartsAnswersTheSetupHandshakeAndStopsOnSigterm()
        {
            using (RunningService service = new RunningService())
            {
                Assert.True(service.Request("Setup", "").Value<bool>());
                // A fresh service has no saved configuration yet.
                Assert.False(service.Request("HasConfig", "").Value<bool>());

                Assert.True(service.Terminate());
                // Log rows are date, type, level, message, so the stop line is logged with type S
                // and level I.
                Assert.Contains("|S|I|Service stopped.", service.Log);
            }
        }

        [Fact]
        public void LogsClientLinesAndListsReadsAndDeletesLogs()
        {
            using (RunningService service = new RunningService())
            {
                service.Tell("LogMsg", new Dictionary<string, string> { { "logDetails", "client line" }, { "logLevel", "W" } });
                // The log name is built from the two-digit year and then the month. The client
                // line just sent creates this log, so it is the only one listed.
                string logName = "Log_" + DateTime.Now.ToString("yyMM") + ".Log";
                Assert.Equal(new[] { logName }, service.Request("GetLogLists", "").ToObject<string[]>());

                string text = service.Request("GetLog", logName).ToString();
                // The client's viewer splits on '\r', then each row on '|': date, type, level, message.
                string[] row = text.Split('\r').Select(r => r.TrimStart('\n')).Single(r => r.EndsWith("client line")).Split('|');
                // The client's message is logged with type C and the level it sent.
                Assert.Equal(new[] { "C", "W", "client line" }, row.Skip(1));
                // The date field starts with day/month/two-digit year, which is exactly eight
                // characters.
                Assert.Equal(DateTime.Now.ToString("dd/MM/yy"), row[0].Substring(0, 8));

                // Names that climb out of the log folder are refused, whichever path separator
                // they use.
                Assert.StartsWith("Can't read log", service.Request("GetLog", "../qualavex.agent.net.service.exe.config").ToString());
                Assert.StartsWith("Can't read log", service.Request("GetLog", "..\\qualavex.agent.net.service.exe.config").ToString());

                // Deleting by a traversal name must do nothing, and the final assertion checks
                // that the config file survives.
                service.Tell("DeleteLog", "../qualavex.agent.net.service.exe.config");
                service.Tell("DeleteLog", logName);
                Assert.Empty(service.Request("GetLogLists", "").ToObject<string[]>());
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(service.Folder, "qualavex.agent.net.service.exe.config")));
            }
        }

        [Fact]
        public void ChecksThatAChosenFolderIsWritableWithoutTouchingItsFiles()
        {
            using (RunningService service = new RunningService())
            {
                string folder = System.IO.Path.Combine(service.Folder, "chosen");
                System.IO.Directory.CreateDirectory(folder);
                // This file holds existing content that the writability check must leave as it
                // was.
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Access.txt"), "the practice's own notes");

                Assert.True(service.Request("SavePathOK", folder).Value<bool>());
                // Only the original file remains, so the check left no probe file behind.
                Assert.Equal(new[] { "Access.txt" }, System.IO.Directory.GetFiles(folder).Select(System.IO.Path.GetFileName));
                Assert.Equal("the practice's own notes", System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "Access.txt")));
                // A folder that doesn't exist is reported as not writable.
                Assert.False(service.Request("SavePathOK", System.IO.Path.Combine(folder, "missing")).Value<bool>());
            }
        }

        [Fact]
        public void KeepsCredentialsWithoutABrokerAndGeneratesTheSitesKeyPair()
        {
            using (RunningService service = new RunningService())
            {
                JToken config = service.Request("SaveCredentials", new Dictionary<string, string>
                    { { "siteCode", "SITE42" }, { "password", "secret" }, { "proxyHost", "" }, { "proxyPort", "" } });
                // With empty proxy details, the reply is the "-1" marker pair.
                Assert.Equal("{\"-1\":\"-1\"}", config.ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal("U0lURTQy", service.Setting("siteCode"));
                Assert.True(service.Request("CheckPassword", "secret").Value<bool>());
                Assert.False(service.Request("CheckPassword", "other").Value<bool>());

                Assert.True(service.Request("GenerateKeyPair", "").Value<bool>());
                string keyId = service.Request("GetGPGKeyId", "").ToString();
                // The key id is sixteen uppercase hex digits.
                Assert.Matches(new Regex("^[0-9A-F]{16}$"), keyId);

                // A second pair replaces the first as the site's key.
                Assert.True(service.Request("GenerateKeyPair", "").Value<bool>());
                Assert.NotEqual(keyId, service.Request("GetGPGKeyId", "").ToString());
            }
        }
    }
}
