using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using qualavex.agent.net.service.config;
using Xunit;

namespace qualavex.agent.net.service.Tests
{
    public class BrokerTests
    {
        private static Dictionary<string, string> Credentials(string password)
        {
            return new Dictionary<string, string> { { "siteCode", RunningBroker.SiteCode }, { "password", password }, { "proxyHost", "" }, { "proxyPort", "" } };
        }

        /// <summary>
        /// A service past its setup whose key pair the broker has.
        /// </summary>
        private static RunningService KeyedService(RunningBroker broker, Dictionary<string, string> changes = null)
        {
            // ServiceSettings(true) gives the settings of a service past setup; changes override
            // single keys, so a test can point one URL elsewhere and keep the rest.
            Dictionary<string, string> settings = broker.ServiceSettings(true);
            foreach (KeyValuePair<string, string> change in changes ?? new Dictionary<string, string>())
            {
                settings[change.Key] = change.Value;
            }
            RunningService service = new RunningService(settings);
            // The key pair must exist before SendPublicKey puts its public half on the broker;
            // both replies are asserted, so a test goes on only with a fully keyed service.
            Assert.True(service.Request("GenerateKeyPair", "").Value<bool>());
            Assert.True(service.Request("SendPublicKey", "").Value<bool>());
            return service;
        }

        [Fact]
        public void SetupRefusesAWrongPasswordKeepsTheRightOneAndLeavesSetupAfterARestart()
        {
            using (RunningBroker broker = new RunningBroker())
            using (RunningService service = new RunningService(broker.ServiceSettings(false)))
            {
                // A wrong password gets the {"-1":"-1"} reply; the right one gives back the site's
                // configuration, checked by its surgeryName.
                Assert.Equal("{\"-1\":\"-1\"}", service.Request("SaveCredentials", Credentials("wrong")).ToString(Formatting.None));
                Assert.Equal("Hill Street Practice", (string)service.Request("SaveCredentials", Credentials(RunningBroker.Password))["surgeryName"]);
                service.Tell("FinishSetup", "");
                Assert.True(service.Request("HasConfig", "").Value<bool>());

                // After the restart, Setup answering false and GetConfig giving the broker's
                // destinationDir show that the saved credentials and configuration outlived the
                // process.
                service.Restart();
                Assert.False(service.Request("Setup", "").Value<bool>());
                service.Tell("[ACK]", "");
                service.Tell("BroadcastSettings", "");
                // BroadcastSettings is told, not requested, so its effect is waited for as exactly
                // one BroadCastSettings message.
                RunningService.WaitFor(() => service.Received("BroadCastSettings").Count == 1, "the settings broadcast");
                Assert.Equal(broker.DestinationDir, (string)service.Request("GetConfig", "")["destinationDir"]);
            }
        }

        [Fact]
        public void ChangesSettingsAndSavesThemToTheBroker()
        {
            using (RunningBroker broker = new RunningBroker())
            using (RunningService service = new RunningService(broker.ServiceSettings(true)))
            {
                Assert.True(service.Request("CheckInternet", "").Value<bool>());
                Assert.Equal("Hill Street Practice", service.Request("GetConfigKeyValue", "surgeryName").ToString());
                // SetConfigKeyValue changes only the service's copy; the broker still has the old
                // name until SaveConfig sends it.
                Assert.True(service.Request("SetConfigKeyValue", new Dictionary<string, string> { { "surgeryName", "Smith & Jones Clinic" } }).Value<bool>());
                Assert.Equal("Smith & Jones Clinic", service.Request("GetConfigKeyValue", "surgeryName").ToString());
                Assert.Equal("Hill Street Practice", broker.Config("surgeryName"));

                Assert.True(service.Request("SaveConfig", "").Value<bool>());
                Assert.Equal("Smith & Jones Clinic", broker.Config("surgeryName"));
            }
        }

        [Fact]
        public void GeneratesAKeyPairAndSendsItsPublicKeyToTheBroker()
        {
            using (RunningBroker broker = new RunningBroker())
            using (RunningService service = KeyedService(broker))
            {
                // The key id the service reports must be the keyId the broker stored with the key,
                // and key.asc must hold an ASCII-armoured public key.
                Assert.Equal(broker.Config("keyId"), service.Request("GetGPGKeyId", "").ToString());
                Assert.StartsWith("-----BEGIN PGP PUBLIC KEY BLOCK-----", File.ReadAllText(Path.Combine(broker.SiteFolder, "key.asc")));
            }
        }

        [Fact]
        public void DownloadsDecryptsCopiesFilesAndAcknowledgesThemOnRequestAndOnTheTimer()
        {
            using (RunningBroker broker = new RunningBroker())
            using (RunningService service = KeyedService(broker))
            {
                // Two files wait for the site and one sits in the test folder, which the download
                // test reads and whose files an ack leaves in place.
                string john = ResultFiles.Hl7Message("20261201093000", "Smith", "John", "Paul", "19800305", "FBC^Full blood count", "Haemoglobin normal");
                File.WriteAllText(Path.Combine(broker.SiteFolder, "waiting", "john.hl7"), john);
                File.WriteAllText(Path.Combine(broker.SiteFolder, "waiting", "note.txt"), "Clinic closed on Friday.");
                File.WriteAllText(Path.Combine(broker.SiteFolder, "test", "sample.txt"), "Test result file.");
                service.Tell("[ACK]", "");

                // The list maps each fileId to the name the broker gives it, the id plus .gpg, in
                // name order.
                Assert.Equal("{\"john.hl7\":\"john.hl7.gpg\",\"note.txt\":\"note.txt.gpg\"}", service.Request("GetListOfFiles", "").ToString(Formatting.None));
                // One file by its id: it must be decrypted, copied as plain text into the
                // destination folder and acked, so it leaves the list and turns up in acked.
                Assert.True(service.Request("DownloadFiles", new Dictionary<string, string> { { "filename", "john.hl7.gpg" }, { "fileId", "john.hl7" } }).Value<bool>());
                Assert.Equal(john, File.ReadAllText(Path.Combine(broker.DestinationDir, "john.hl7")));
                // The count is polled because filing may finish after the reply.
                RunningService.WaitFor(() => service.Request("GetTotalResults", "").ToString() == "1", "the result filed");
                Assert.Equal("{\"note.txt\":\"note.txt.gpg\"}", service.Request("GetListOfFiles", "").ToString(Formatting.None));
                Assert.True(File.Exists(Path.Combine(broker.SiteFolder, "acked", "john.hl7")));

                // An empty argument downloads every file still listed, here only note.txt, which
                // leaves the list as {}.
                Assert.True(service.Request("DownloadFiles", "").Value<bool>());
                Assert.Equal("Clinic closed on Friday.", File.ReadAllText(Path.Combine(broker.DestinationDir, "note.txt")));
                Assert.Equal("{}", service.Request("GetListOfFiles", "").ToString(Formatting.None));
                // The test download replies "True" as text and puts sample.txt in the destination;
                // Results must be left empty after all these downloads.
                Assert.Equal("True", service.Request("DownloadTestFile", "").ToString());
                Assert.True(File.Exists(Path.Combine(broker.DestinationDir, "sample.txt")));
                Assert.Empty(Directory.GetFiles(Path.Combine(service.Folder, "Results")));
                // The site downloads by hand (downloadInterval -1): the manual downloads left the timer stopped.
                Thread.Sleep(1500);
                Assert.Empty(service.Received("InitiateDownloads"));

                File.WriteAllText(Path.Combine(broker.SiteFolder, "waiting", "third.txt"), "Third.");
                // An interval of 1 starts the timer, which must then download and ack the new
                // third.txt with no request.
                Assert.True(service.Request("SetConfigKeyValue", new Dictionary<string, string> { { "downloadInterval", "1" } }).Value<bool>());
                RunningService.WaitFor(() => service.Received("FinaliseDownloadCheck").Count > 0 && File.Exists(Path.Combine(broker.SiteFolder, "acked", "third.txt")), "the timer's download");
                // Only note.txt.gpg and third.txt.gpg appear: the download of john.hl7 by id and
                // the test download pushed no FileDownloaded, while the download of all files and
                // the timer's download did.
                Assert.Equal(new[] { "note.txt.gpg", "third.txt.gpg" }, service.Received("FileDownloaded"));
                Assert.True(service.Received("InitiateDownloads").Count > 0);
                Assert.Equal("Third.", File.ReadAllText(Path.Combine(broker.DestinationDir, "third.txt")));
            }
        }

        /// <summary>
        /// Nine HL7 results and nine messages, each with a text of its own.
        /// </summary>
        private static Dictionary<string, string> ManyFiles()
        {
            // Eighteen files: i runs from 0 to 8, so i + 1 is one digit and each HL7 timestamp
            // keeps 14 characters; a tenth file would give 15.
            Dictionary<string, string> files = new Dictionary<string, string>();
            for (int i = 0; i < 9; i++)
            {
                files["result" + i + ".hl7"] = ResultFiles.Hl7Message("2026120" + (i + 1) + "093000", "Family" + i, "Given", "M", "19800305", "FBC^Full blood count", "Text " + i);
                files["message" + i + ".txt"] = "Message " + i;
            }
            return files;
        }

        /// <summary>
        /// Every message row of the first page, as filename and text.
        /// </summary>
        private static Dictionary<string, string> MessageTexts(RunningService service)
        {
            // Field 3 of each pipe-separated row is the key and field 10 is passed to
            // GetMessageText; with nine messages, the checks need all of them on page 1.
            return service.Request("GetAllMessages", "1").ToObject<string[]>().Select(r => r.Split('|'))
                .ToDictionary(row => row[3], row => service.Request("GetMessageText", row[10]).ToString());
        }

        [Fact]
        public void DownloadsManyFilesAtOnceEachDecryptedCopiedAcknowledgedAndFiledWhole()
        {
            using (RunningBroker broker = new RunningBroker())
            using (RunningService service = KeyedService(broker))
            {
                Dictionary<string, string> files = ManyFiles();
                foreach (KeyValuePair<string, string> file in files)
                {
                    File.WriteAllText(Path.Combine(broker.SiteFolder, "waiting", file.Key), file.Value);
                }
                service.Tell("[ACK]", "");

                // One DownloadFiles with no argument takes all 18 files; each must arrive whole
                // and be acked, with no Errors folder under the service's Results.
                Assert.True(service.Request("DownloadFiles", "").Value<bool>());
                foreach (KeyValuePair<string, string> file in files)
                {
                    Assert.Equal(file.Value, File.ReadAllText(Path.Combine(broker.DestinationDir, file.Key)));
                    Assert.True(File.Exists(Path.Combine(broker.SiteFolder, "acked", file.Key)), file.Key + " acknowledged");
                }
                Assert.False(Directory.Exists(Path.Combine(service.Folder, "Results", "Errors")));
                // Only the nine .hl7 files count as results; the nine .txt files are compared as
                // messages, sorted by name to match the Where over files, which yields message0 to
                // message8 in that order.
                Assert.Equal("9", service.Request("GetTotalResults", "").ToString());
                Assert.Equal(files.Where(f => f.Key.EndsWith(".txt")), MessageTexts(service).OrderBy(m => m.Key));
                // Nine results plus nine messages make 18 rows, one DownloadCount each; the count
                // is polled because the pushes may trail the reply.
                RunningService.WaitFor(() => service.Received("DownloadCount").Count == 18, "a DownloadCount push per row");
            }
        }

        [Fact]
        public void ImportsTheFilesOfTheDestinationFolderWholeAndFilesThemOnTheNextScan()
        {
            // No keys are needed: files placed in the destination folder by hand are imported
            // without any download.
            using (RunningBroker broker = new RunningBroker())
            using (RunningService service = new RunningService(broker.ServiceSettings(true)))
            {
                Dictionary<string, string> files = ManyFiles();
                Directory.CreateDirectory(broker.DestinationDir);
                foreach (KeyValuePair<string, string> file in files)
                {
                    File.WriteAllText(Path.Combine(broker.DestinationDir, file.Key), file.Value);
                }
                service.Tell("ImportFiles", "");
                // Replies come in order: the import has ended, and no scan has run since.
                Assert.Equal("0", service.Request("GetTotalMessages", "").ToString());
                foreach (KeyValuePair<string, string> file in files)
                {
                    Assert.Equal(file.Value, File.ReadAllText(Path.Combine(service.Folder, "Results", file.Key)));
                }

                // After the restart the files are filed: Results empties, the HL7 files give nine
                // results, the text files become messages, and the originals stay in the
                // destination folder.
                service.Restart();

                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(service.Folder, "Results")));
                Assert.Equal("9", service.Request("GetTotalResults", "").ToString());
                Assert.Equal(files.Where(f => f.Key.EndsWith(".txt")), MessageTexts(service).OrderBy(m => m.Key));
                Assert.True(File.Exists(Path.Combine(broker.DestinationDir, "message0.txt")));
            }
        }

        [Fact]
        public void ReachesTheBrokerThroughAProxyWithTheProxyCredentialsOfItsSettings()
        {
            using (RunningBroker broker = new RunningBroker())
            using (AuthenticatingProxy proxy = new AuthenticatingProxy())
            {
                Dictionary<string, string> settings = broker.ServiceSettings(true);
                // A request to a loopback address bypasses the proxy: the broker is named by a host the proxy alone resolves.
                settings["downloadUrl"] = "http://broker.test:" + broker.Port + "/download.php";
                settings["internetCheckUrl"] = "http://broker.test:" + broker.Port + "/public/";
                settings["proxyHost"] = "127.0.0.1";
                settings["proxyPort"] = proxy.Port.ToString();
                settings["proxyUser"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(AuthenticatingProxy.User));
                settings["proxyPassword"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(AuthenticatingProxy.Password));
                File.WriteAllText(Path.Combine(broker.SiteFolder, "waiting", "note.txt"), "Clinic closed on Friday.");
                using (RunningService service = new RunningService(settings))
                {
                    // Both calls pass through the proxy, which answers 407 to any request without
                    // the matching Basic credentials, so success shows that the service sent them.
                    Assert.True(service.Request("CheckInternet", "").Value<bool>());
                    Assert.Equal("{\"note.txt\":\"note.txt.gpg\"}", service.Request("GetListOfFiles", "").ToString(Formatting.None));
                }
            }
        }

        [Fact]
        public void SendsALogToTheBroker()
        {
            using (RunningBroker broker = new RunningBroker())
            using (RunningService service = new RunningService(broker.ServiceSettings(true)))
            {
                service.Tell("SendLog", "Log_" + DateTime.Now.ToString("yyMM") + ".Log");
                string logs = Path.Combine(broker.SiteFolder, "logs");
                RunningService.WaitFor(() => Directory.Exists(logs) && Directory.GetFiles(logs).Length == 1, "the log on the broker");
                Assert.Contains("|S|I|Service started.", File.ReadAllText(Directory.GetFiles(logs)[0]));
            }
        }

        [Fact]
        public void WithoutInternetNothingIsListedOrDownloaded()
        {
            using (RunningBroker broker = new RunningBroker())
            using (RunningService service = KeyedService(broker, new Dictionary<string, string> { { "internetCheckUrl", "http://127.0.0.1:" + RunningService.FreeTcpPort() + "/public/" } }))
            {
                File.WriteAllText(Path.Combine(broker.SiteFolder, "waiting", "note.txt"), "Clinic closed on Friday.");
                service.Tell("[ACK]", "");
                Assert.False(service.Request("CheckInternet", "").Value<bool>());
                // Without internet the list is the {"-1":"-1"} error and nothing is downloaded;
                // the refusal is pushed once as ServerError, and note.txt stays in waiting, not
                // acked.
                Assert.Equal("{\"-1\":\"-1\"}", service.Request("GetListOfFiles", "").ToString(Formatting.None));
                Assert.False(service.Request("DownloadFiles", "").Value<bool>());
                RunningService.WaitFor(() => service.Received("ServerError").Count == 1, "the refusal");
                Assert.True(File.Exists(Path.Combine(broker.SiteFolder, "waiting", "note.txt")));
            }
        }

        [Fact]
        public void AFileThatDoesNotDecryptIsRefusedAndReported()
        {
            using (RunningBroker broker = new RunningBroker())
            using (RunningService service = KeyedService(broker))
            {
                // The broker holds another key for the site than the one the service has.
                string otherHome = Path.Combine(broker.SitesFolder, "other-gnupg");
                Directory.CreateDirectory(otherHome);
                // A second key pair is made in a GnuPG home of its own, with the site code as its
                // user id, so the service never holds its secret key.
                Run("gpg", "--homedir \"" + otherHome + "\" --batch --passphrase \"\" --pinentry-mode loopback --quick-gen-key " + RunningBroker.SiteCode + " future-default default never");
                string otherKey = Run("gpg", "--homedir \"" + otherHome + "\" --batch --armor --export " + RunningBroker.SiteCode);
                // In gpg's colon listing, the fifth field of the sec line is the key id.
                string otherKeyId = Run("gpg", "--homedir \"" + otherHome + "\" --batch --with-colons --list-secret-keys").Split('\n').First(l => l.StartsWith("sec")).Split(':')[4];
                using (WebClient web = new WebClient())
                {
                    // Posting send_key straight to the broker makes that id the site's keyId, so
                    // the broker encrypts to the foreign key.
                    web.UploadValues("http://127.0.0.1:" + broker.Port + "/download.php", new NameValueCollection
                        { { "action", "send_key" }, { "siteCode", RunningBroker.SiteCode }, { "password", RunningBroker.Password }, { "keyId", otherKeyId }, { "data", otherKey } });
                }
                File.WriteAllText(Path.Combine(broker.SiteFolder, "waiting", "note.txt"), "Clinic closed on Friday.");
                service.Tell("[ACK]", "");

                // The file cannot be decrypted: DownloadFiles answers false, one DownloadError is
                // pushed, nothing reaches the destination, and with no ack the file stays in
                // waiting.
                Assert.False(service.Request("DownloadFiles", new Dictionary<string, string> { { "filename", "note.txt.gpg" }, { "fileId", "note.txt" } }).Value<bool>());
                RunningService.WaitFor(() => service.Received("DownloadError").Count == 1, "the DownloadError push");
                Assert.False(File.Exists(Path.Combine(broker.DestinationDir, "note.txt")));
                Assert.True(File.Exists(Path.Combine(broker.SiteFolder, "waiting", "note.txt")));
            }
        }

        [Fact]
        public void ADownloadWhoseMd5DoesNotMatchIsRefused()
        {
            HttpListener fakeBroker = new HttpListener();
            int port = RunningService.FreeTcpPort();
            fakeBroker.Prefixes.Add("http://127.0.0.1:" + port + "/");
            fakeBroker.Start();
            // The fake broker answers a single request, with a body whose MD5 header does not
            // match it.
            fakeBroker.BeginGetContext(result =>
            {
                HttpListenerContext context = fakeBroker.EndGetContext(result);
                byte[] body = Encoding.ASCII.GetBytes("not what the MD5 says");
                context.Response.Headers["MD5"] = "00000000000000000000000000000000";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            try
            {
                // The Broker runs inside this test process: the static download URL and TCP server
                // are set here, and GetUninitializedObject makes a Broker without running any
                // constructor.
                ConfigClass.downloadUrl = "http://127.0.0.1:" + port + "/download.php";
                EDI_Service.tcpServer = new qualavex.agent.net.tcpserver.TCPServer();
                Broker broker = (Broker)FormatterServices.GetUninitializedObject(typeof(Broker));
                NameValueCollection request = new NameValueCollection { { "action", "download_file" }, { "fileId", "7" }, { "filename", "md5test.hl7" } };

                // For the mismatch responseData answers "-1", and no encrypted file is left in the
                // build folder's Results.
                Assert.Equal("-1", broker.responseData(request, "GET"));
                Assert.False(File.Exists(Path.Combine(RunningService.BuildFolder, "Results", "md5test.hl7.gpg")));
            }
            finally
            {
                fakeBroker.Close();
            }
        }

        private static string Run(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                // Stderr is read asynchronously and dropped, so a full stderr pipe cannot block
                // gpg while stdout is read to the end; a non-zero exit code fails the test.
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
