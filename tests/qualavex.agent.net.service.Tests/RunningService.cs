/*
 * Runs the real service as a child process for the tests. It copies the build output into a fresh
 * temp folder, writes free TCP and UDP ports and any given settings into the exe.config, writes
 * result files into Results, and then starts mono-service and waits for the TCP port. Requests are
 * JSON objects with id, type and data sent as SCS text messages over a client created on first
 * use. Incoming packets are stored by the receive handler under a lock on replies and signalled
 * with Monitor, so Send can wait for the reply with its id. Restart, Terminate and Dispose stop
 * the process with SIGTERM.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using qualavex.agent.net.Communication.Scs.Client;
using qualavex.agent.net.Communication.Scs.Communication.EndPoints.Tcp;
using qualavex.agent.net.Communication.Scs.Communication.Messages;

namespace qualavex.agent.net.service.Tests
{
    /// <summary>
    /// The service started as the README starts it (mono-service, MONO_IOMAP=all) from a copy of its
    /// build output in a folder of its own, on free ports, with a client of the Communication library.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "edi-service-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both ports are found free and released again before the service binds them.
        /// </summary>
        public readonly int TcpPort = FreeTcpPort();
        public readonly int UdpPort = FreeUdpPort();
        private Process process;
        private IScsClient client;
        /// <summary>
        /// replies maps packet id to the latest packet with that id, and packets keeps every packet
        /// in arrival order. Both are guarded by the lock on replies.
        /// </summary>
        private readonly Dictionary<string, JObject> replies = new Dictionary<string, JObject>();
        private readonly List<JObject> packets = new List<JObject>();
        private readonly string locale;

        public static string BuildFolder
        {
            // CodeBase is a URI, and LocalPath turns it into the file path of the folder holding
            // the test assembly and the built executables.
            get { return Path.GetDirectoryName(new Uri(typeof(RunningService).Assembly.CodeBase).LocalPath); }
        }

        /// <summary>
        /// Result files (name, content) are put into Results before the start, whose scan files them.
        /// A locale (such as "de_DE.UTF-8") is the culture the service runs under.
        /// </summary>
        public RunningService(Dictionary<string, string> settings = null, Dictionary<string, string> results = null, string locale = null)
        {
            this.locale = locale;
            CopyFolder(BuildFolder, Folder);
            // The ports are set first, so caller settings with the same key override them.
            Dictionary<string, string> all = new Dictionary<string, string> { { "TCPConnectPort", TcpPort.ToString() }, { "UDPConnectPort", UdpPort.ToString() } };
            foreach (KeyValuePair<string, string> setting in settings ?? new Dictionary<string, string>())
            {
                all[setting.Key] = setting.Value;
            }
            SetSettings(all);
            Directory.CreateDirectory(Path.Combine(Folder, "Results"));
            foreach (KeyValuePair<string, string> result in results ?? new Dictionary<string, string>())
            {
                File.WriteAllText(Path.Combine(Folder, "Results", result.Key), result.Value);
            }
            // The files are written before the start so that the service's start-up scan files
            // them.
            process = Start();
        }

        /// <summary>
        /// Stops the service with SIGTERM and starts it again on the same folder.
        /// </summary>
        public void Restart()
        {
            // The old client is dropped, so the next request connects a new one to the restarted
            // process.
            Assert.True(Terminate());
            client = null;
            process = Start();
        }

        private Process Start()
        {
            // --no-daemon keeps mono-service in the foreground so this Process tracks the service
            // itself. The lock file is created in the copied folder.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock qualavex.agent.net.service.exe");
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // MONO_IOMAP=all makes mono tolerate Windows-style path separators and case
            // differences.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (locale != null)
            {
                // LC_ALL sets the culture the service formats and parses with.
                start.EnvironmentVariables["LC_ALL"] = locale;
            }
            Process started = Process.Start(start);
            started.OutputDataReceived += (sender, e) => { };
            started.BeginOutputReadLine();
            // The service gets 60 seconds to accept on its TCP port, polled every 200 ms. An early
            // exit or a timeout throws with the collected log text.
            DateTime until = DateTime.Now.AddSeconds(60);
            while (!Accepts(TcpPort))
            {
                if (started.HasExited || DateTime.Now > until)
                {
                    throw new Exception("The service did not start: " + Log);
                }
                Thread.Sleep(200);
            }
            return started;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            DateTime until = DateTime.Now.AddSeconds(60);
            // The condition is tested before the deadline, so a condition that becomes true at the
            // last poll still succeeds. A timeout is reported as an assertion failure naming what
            // was awaited.
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "Timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        public string Log
        {
            get
            {
                string logs = Path.Combine(Folder, "Logs");
                // Log files are concatenated in the order GetFiles returns them, and the result is
                // empty before the Logs folder exists.
                return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText)) : "";
            }
        }

        public void SetSettings(Dictionary<string, string> settings)
        {
            string configPath = Path.Combine(Folder, "qualavex.agent.net.service.exe.config");
            XDocument config = XDocument.Load(configPath);
            foreach (KeyValuePair<string, string> setting in settings)
            {
                // Single throws when a key is missing or appears twice, so only keys already in
                // the config can be set.
                config.Descendants("add").Single(e => (string)e.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
            }
            config.Save(configPath);
        }

        public string Setting(string key)
        {
            XDocument config = XDocument.Load(Path.Combine(Folder, "qualavex.agent.net.service.exe.config"));
            return (string)config.Descendants("add").Single(e => (string)e.Attribute("key") == key).Attribute("value");
        }

        /// <summary>
        /// Sends a request packet as the client does and waits for the reply carrying its id; null when
        /// none comes within the timeout.
        /// </summary>
        public JToken Request(string type, object data, int timeoutSeconds = 30)
        {
            JObject reply = Send(type, data, timeoutSeconds);
            // Only the data member of the reply is returned, or null when no reply arrived.
            return reply == null ? null : reply["data"];
        }

        /// <summary>
        /// Sends a packet that gets no reply, as the client's sendMessage does.
        /// </summary>
        public void Tell(string type, object data)
        {
            // Each packet gets a fresh id and nothing waits for it, though a reply, if one comes,
            // still lands in replies and packets.
            Client.SendMessage(new ScsTextMessage(JsonConvert.SerializeObject(new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "type", type }, { "data", data } })));
        }

        public JObject Send(string type, object data, int timeoutSeconds = 30)
        {
            string id = Guid.NewGuid().ToString("N");
            Client.SendMessage(new ScsTextMessage(JsonConvert.SerializeObject(new Dictionary<string, object> { { "id", id }, { "type", type }, { "data", data } })));
            // Monitor.Wait releases the lock while waiting and wakes on the handler's PulseAll or
            // after 100 ms, and the deadline is rechecked on each wake. A 30-second timeout gives
            // at most about 300 short waits.
            lock (replies)
            {
                DateTime until = DateTime.Now.AddSeconds(timeoutSeconds);
                while (!replies.ContainsKey(id) && DateTime.Now < until)
                {
                    Monitor.Wait(replies, 100);
                }
                JObject reply;
                // TryGetValue leaves reply null when no packet with the id arrived in time.
                replies.TryGetValue(id, out reply);
                return reply;
            }
        }

        /// <summary>
        /// The data of every packet of that type received so far, replies and pushes.
        /// </summary>
        public List<string> Received(string type)
        {
            lock (replies)
            {
                // Each packet's data is returned as JSON text, in arrival order.
                return packets.Where(p => (string)p["type"] == type).Select(p => p["data"].ToString()).ToList();
            }
        }

        public IScsClient Client
        {
            get
            {
                if (client == null)
                {
                    client = ScsClientFactory.CreateClient(new ScsTcpEndPoint("127.0.0.1", TcpPort));
                    // The handler is attached before Connect, so no packet is missed. Each message
                    // is parsed as a JSON object with an id member.
                    client.MessageReceived += (sender, e) =>
                    {
                        JObject packet = JObject.Parse(((ScsTextMessage)e.Message).Text);
                        lock (replies)
                        {
                            replies[packet["id"].ToString()] = packet;
                            packets.Add(packet);
                            Monitor.PulseAll(replies);
                        }
                    };
                    client.Connect();
                }
                return client;
            }
        }

        /// <summary>
        /// SIGTERM, as a service manager stops the service; true when it exited within the time.
        /// </summary>
        public bool Terminate()
        {
            // The client disconnects first, and the signal is sent only to a process still
            // running. The wait is 30 seconds.
            if (client != null)
            {
                client.Disconnect();
            }
            if (!process.HasExited)
            {
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            }
            return process.WaitForExit(30000);
        }

        public void Dispose()
        {
            // When SIGTERM does not end the process in time, it is killed so the folder can be
            // removed.
            if (!Terminate())
            {
                process.Kill();
            }
            try
            {
                // An IOException on delete is swallowed, and the folder stays in the temp
                // directory.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }

        public static int FreeTcpPort()
        {
            // Port 0 lets the system choose a free loopback port. The listener is stopped so that
            // the port can be taken by the service.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static int FreeUdpPort()
        {
            // Port 0 on any address lets the system choose a UDP port, which is released when the
            // client is disposed.
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            }
        }

        public static bool Accepts(int port)
        {
            try
            {
                using (TcpClient probe = new TcpClient())
                {
                    // A completed connection means something is listening, and the refusal raised
                    // while nothing listens becomes false.
                    probe.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void CopyFolder(string from, string to)
        {
            // Files are copied first and then each subfolder recursively. File.Copy throws if a
            // target exists, which the new GUID-named folder avoids.
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from))
            {
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }
    }
}
