using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using qualavex.agent.net.service.config;
using qualavex.agent.net.service.logging;

namespace qualavex.agent.net.service
{
    /// <summary>
    /// The service's keys and decryption, through the gpg program with its home in the GnuPG
    /// folder of the service. Keys carry the site code as their user id and have no passphrase.
    /// </summary>
    public class GnuPG
    {
        private readonly string homeDirectory;

        public GnuPG(string homeDirectory)
        {
            this.homeDirectory = homeDirectory;
            Directory.CreateDirectory(homeDirectory);
        }

        /// <summary>
        /// The id of the newest secret key whose user id is the site code, or "-1".
        /// </summary>
        public string listSecretKeys(string siteCode)
        {
            string keyId = "-1";
            byte[] output;
            if (siteCode != null && run("--with-colons --list-secret-keys " + quote("=" + siteCode), null, out output) == 0)
            {
                foreach (string line in Encoding.UTF8.GetString(output).Split('\n'))
                {
                    string[] fields = line.Split(':');
                    if (fields[0] == "sec" && fields.Length > 4)
                    {
                        keyId = fields[4];
                    }
                }
            }
            return keyId;
        }

        public bool generateKeyPair(string siteCode)
        {
            byte[] output;
            if (string.IsNullOrEmpty(siteCode)
                || run("--passphrase \"\" --pinentry-mode loopback --quick-gen-key " + quote(siteCode) + " future-default default never", null, out output) != 0)
            {
                EventLoggingClass.LogMsg("GPG Error: could not generate a key pair for " + siteCode, "E", "S");
                return false;
            }
            ConfigClass.GPGKeyId = listSecretKeys(siteCode);
            EventLoggingClass.LogMsg("GPG key pair generated: " + ConfigClass.GPGKeyId, "I", "S");
            return true;
        }

        /// <summary>
        /// The ASCII-armoured public key of the site, or a text saying that the export failed.
        /// </summary>
        public string getPubKey(string siteCode)
        {
            byte[] output;
            if (siteCode == null || run("--armor --export " + quote("=" + siteCode), null, out output) != 0 || output.Length == 0)
            {
                return "GPG export failed: no public key for " + siteCode;
            }
            return Encoding.ASCII.GetString(output);
        }

        /// <summary>
        /// Decrypts "name.gpg" into "name" beside it and removes the encrypted copy.
        /// </summary>
        public bool decryptFile(string gpgPath)
        {
            try
            {
                byte[] output;
                if (run("--pinentry-mode loopback --passphrase \"\" --decrypt", File.ReadAllBytes(gpgPath), out output) != 0)
                {
                    return false;
                }
                File.WriteAllBytes(gpgPath.Substring(0, gpgPath.Length - ".gpg".Length), output);
                File.Delete(gpgPath);
                return true;
            }
            catch (Exception e)
            {
                EventLoggingClass.LogMsg("GPG Error: " + e.Message, "E", "S");
                return false;
            }
        }

        private static string quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Runs gpg in batch mode on this home, feeding it input and collecting what it writes.
        /// </summary>
        private int run(string arguments, byte[] input, out byte[] output)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("gpg", "--homedir " + quote(homeDirectory) + " --batch --yes --trust-model always " + arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process gpg = Process.Start(startInfo))
            {
                StringBuilder errors = new StringBuilder();
                gpg.ErrorDataReceived += (sender, e) => { if (e.Data != null) { errors.AppendLine(e.Data); } };
                gpg.BeginErrorReadLine();
                Thread writer = new Thread(() =>
                {
                    try
                    {
                        if (input != null)
                        {
                            gpg.StandardInput.BaseStream.Write(input, 0, input.Length);
                        }
                        gpg.StandardInput.Close();
                    }
                    catch (IOException)
                    {
                        // gpg stopped reading; its exit code tells why.
                    }
                });
                writer.Start();
                MemoryStream collected = new MemoryStream();
                gpg.StandardOutput.BaseStream.CopyTo(collected);
                writer.Join();
                gpg.WaitForExit();
                output = collected.ToArray();
                if (gpg.ExitCode != 0)
                {
                    Console.WriteLine("gpg " + arguments + ": " + errors);
                }
                return gpg.ExitCode;
            }
        }
    }
}
