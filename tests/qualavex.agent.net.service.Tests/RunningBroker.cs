/*
 * Prepares a temporary sites folder holding one site (waiting and test folders, a password file
 * and config.xml), starts BrokerStandIn.exe under mono with a free port and that folder, and waits
 * until the port accepts TCP connections. ServiceSettings produces the service settings that point
 * at this broker. Config reads back values from config.xml. Dispose kills the process and deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace qualavex.agent.net.service.Tests
{
    /// <summary>
    /// The broker stand-in started as the README starts it, with one site in a sites folder of its own.
    /// </summary>
    public sealed class RunningBroker : IDisposable
    {
        public const string SiteCode = "SITE42";
        public const string Password = "pa+55&word#";
        public readonly string SitesFolder = Path.Combine(Path.GetTempPath(), "edi-broker-" + Guid.NewGuid().ToString("N"));
        public readonly string DestinationDir;
        public readonly int Port = RunningService.FreeTcpPort();
        private readonly Process process;

        public RunningBroker()
        {
            // SiteFolder and ConfigPath derive from SitesFolder and SiteCode, whose field
            // initializers run before this body.
            Directory.CreateDirectory(Path.Combine(SiteFolder, "waiting"));
            Directory.CreateDirectory(Path.Combine(SiteFolder, "test"));
            File.WriteAllText(Path.Combine(SiteFolder, "password"), Password + "\n");
            // The destination folder sits beside the site folder inside the sites folder, and it
            // is not created here.
            DestinationDir = Path.Combine(SitesFolder, "destination");
            // Every contact field is written empty except surgeryName, and keyId is empty.
            XElement config = new XElement("config", new XElement("siteCode", SiteCode), new XElement("keyId", ""));
            foreach (string name in new[] { "surgeryName", "firstName", "lastName", "address1", "address2", "suburb", "postcode", "state", "phone", "adminEmail", "statusReportWeekly" })
            {
                config.Add(new XElement(name, name == "surgeryName" ? "Hill Street Practice" : ""));
            }
            config.Add(new XElement("downloadInterval", "-1"), new XElement("destinationDir", DestinationDir),
                new XElement("notifyDownloadWithIcon", "true"), new XElement("notifyDownloadWithAlert", "false"));
            // The config element is wrapped in a site root, the path that Config(key) reads back.
            new XDocument(new XElement("site", config)).Save(ConfigPath);

            // The sites folder is quoted so that a temp path with spaces stays a single argument.
            // The exe is found relative to the working directory, the test build folder.
            ProcessStartInfo start = new ProcessStartInfo("mono", "BrokerStandIn.exe " + Port + " \"" + SitesFolder + "\"");
            start.WorkingDirectory = RunningService.BuildFolder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            process = Process.Start(start);
            // Both output streams are redirected and drained with discarding handlers, so the
            // child never blocks on a full pipe.
            process.OutputDataReceived += (sender, e) => { };
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // WaitFor fails the test after 60 seconds if the port never accepts.
            RunningService.WaitFor(() => RunningService.Accepts(Port), "the broker stand-in");
        }

        public string SiteFolder
        {
            get { return Path.Combine(SitesFolder, SiteCode); }
        }

        public string ConfigPath
        {
            get { return Path.Combine(SiteFolder, "config.xml"); }
        }

        public string Config(string key)
        {
            // The file is loaded on every call, so values the broker has since written are seen.
            return XDocument.Load(ConfigPath).Root.Element("config").Element(key).Value;
        }

        /// <summary>
        /// Service settings pointing at this broker; with credentials, a site that has left setup.
        /// </summary>
        public Dictionary<string, string> ServiceSettings(bool configured)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "downloadUrl", "http://127.0.0.1:" + Port + "/download.php" },
                { "internetCheckUrl", "http://127.0.0.1:" + Port + "/public/" }
            };
            // Without credentials, the service stays in setup. With them, site code and password
            // are stored Base64-encoded over their ASCII bytes and setup is marked finished.
            if (configured)
            {
                settings["siteCode"] = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(SiteCode));
                settings["password"] = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(Password));
                settings["sSetup"] = "false";
            }
            return settings;
        }

        public void Dispose()
        {
            // The process is killed and awaited before the folder is deleted, so its files are
            // released. An IOException on delete only leaves the folder behind.
            process.Kill();
            process.WaitForExit();
            try
            {
                Directory.Delete(SitesFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
