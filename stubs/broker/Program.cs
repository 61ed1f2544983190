// Stand-in for the laboratory's broker web server (the service's ConfigClass.downloadUrl) and for the page that
// the service's internet check asks for. It answers every action the service sends, for the sites of a folder:
//
//   mono BrokerStandIn.exe <port> <sites folder>
//
// listens on http://127.0.0.1:<port>/download.php (the broker) and http://127.0.0.1:<port>/public/ (the check).
// The sites folder holds one folder per site code:
//   password     the site's password
//   config.xml   the site's configuration, as site_config answers it: <site><config><siteCode>..</siteCode>...</config></site>
//   waiting/     result files waiting for the site, listed as "<name>.gpg" and sent encrypted to the site's key;
//                an ack moves a file to acked/
//   test/        files for the download test (list_test, download_file_test); an ack leaves them
// send_key imports the site's public key into the broker's GnuPG home (<sites folder>/GnuPG), keeps it as key.asc
// and makes its id the site's keyId; send_log keeps the log in logs/.
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace BrokerStandIn
{
    public static class Program
    {
        private static string sitesFolder;
        private static string gnupgHome;

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: BrokerStandIn.exe <port> <sites folder>");
                Environment.Exit(2);
            }
            sitesFolder = Path.GetFullPath(args[1]);
            gnupgHome = Path.Combine(sitesFolder, "GnuPG");
            Directory.CreateDirectory(gnupgHome);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Broker stand-in listening on http://127.0.0.1:" + args[0] + "/ for the sites in " + sitesFolder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    handle(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    answer(context, 500, "Broker error: " + e.Message);
                }
            }
        }

        private static void handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/public/")
            {
                answer(context, 200, "online");
                return;
            }
            if (path != "/download.php")
            {
                answer(context, 404, "Not found");
                return;
            }
            bool post = context.Request.HttpMethod == "POST";
            NameValueCollection form = post
                ? HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd())
                : context.Request.QueryString;
            Console.WriteLine(context.Request.HttpMethod + " " + form["action"] + " " + form["siteCode"] + " " + form["fileId"]);

            string site = siteFolder(form["siteCode"]);
            if (site == null || File.ReadAllText(Path.Combine(site, "password")).Trim() != form["password"])
            {
                answer(context, 403, "Invalid site code or password");
                return;
            }
            string configPath = Path.Combine(site, "config.xml");
            switch (form["action"])
            {
                case "site_config":
                    if (post)
                    {
                        answer(context, 200, File.ReadAllText(configPath));
                    }
                    else
                    {
                        XDocument config = XDocument.Load(configPath);
                        foreach (XElement value in config.Root.Element("config").Elements().Where(e => form[e.Name.LocalName] != null))
                        {
                            value.Value = form[value.Name.LocalName];
                        }
                        config.Save(configPath);
                        answer(context, 200, "OK");
                    }
                    break;
                case "list":
                case "list_test":
                    string folder = Path.Combine(site, form["action"] == "list" ? "waiting" : "test");
                    XElement files = new XElement("files", waitingFiles(folder).Select(name =>
                        new XElement("file", new XElement("fileId", name), new XElement("filename", name + ".gpg"))));
                    answer(context, 200, files.ToString());
                    break;
                case "download_file":
                case "download_file_test":
                    download(context, site, Path.Combine(site, form["action"] == "download_file" ? "waiting" : "test"), form["fileId"]);
                    break;
                case "ack":
                    string waiting = Path.Combine(site, "waiting");
                    if (waitingFiles(waiting).Contains(form["fileId"]))
                    {
                        Directory.CreateDirectory(Path.Combine(site, "acked"));
                        File.Move(Path.Combine(waiting, form["fileId"]), Path.Combine(site, "acked", form["fileId"]));
                    }
                    answer(context, 200, "OK");
                    break;
                case "send_log":
                    Directory.CreateDirectory(Path.Combine(site, "logs"));
                    File.WriteAllText(Path.Combine(site, "logs", DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".log"), form["data"]);
                    answer(context, 200, "OK");
                    break;
                case "send_key":
                    if (gpg("--import", Encoding.ASCII.GetBytes(form["data"] ?? "")) == null)
                    {
                        answer(context, 400, "The key could not be imported");
                        return;
                    }
                    File.WriteAllText(Path.Combine(site, "key.asc"), form["data"]);
                    XDocument siteConfig = XDocument.Load(configPath);
                    siteConfig.Root.Element("config").Element("keyId").Value = form["keyId"];
                    siteConfig.Save(configPath);
                    answer(context, 200, "OK");
                    break;
                default:
                    answer(context, 400, "Unknown action");
                    break;
            }
        }

        /// <summary>
        /// The file, encrypted to the site's key, with the MD5 of what is sent.
        /// </summary>
        private static void download(HttpListenerContext context, string site, string folder, string fileId)
        {
            if (!waitingFiles(folder).Contains(fileId))
            {
                answer(context, 404, "No such file");
                return;
            }
            string keyId = XDocument.Load(Path.Combine(site, "config.xml")).Root.Element("config").Element("keyId").Value;
            byte[] encrypted = keyId == "" ? null : gpg("--encrypt --recipient \"" + keyId + "\" --output - \"" + Path.Combine(folder, fileId) + "\"", new byte[0]);
            if (encrypted == null)
            {
                answer(context, 409, "No public key for this site");
                return;
            }
            context.Response.Headers["MD5"] = string.Concat(MD5.Create().ComputeHash(encrypted).Select(b => b.ToString("x2")));
            context.Response.ContentType = "application/octet-stream";
            context.Response.OutputStream.Write(encrypted, 0, encrypted.Length);
            context.Response.Close();
        }

        private static string siteFolder(string siteCode)
        {
            return Directory.GetDirectories(sitesFolder).FirstOrDefault(d => Path.GetFileName(d) == siteCode && File.Exists(Path.Combine(d, "password")));
        }

        private static string[] waitingFiles(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }

        /// <summary>
        /// Runs gpg on the broker's home with the input on stdin; what it writes, or null when it fails.
        /// </summary>
        private static byte[] gpg(string arguments, byte[] input)
        {
            ProcessStartInfo start = new ProcessStartInfo("gpg", "--homedir \"" + gnupgHome + "\" --batch --yes --trust-model always " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                MemoryStream output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                return process.ExitCode == 0 ? output.ToArray() : null;
            }
        }

        private static void answer(HttpListenerContext context, int status, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
