/*
 * Holds the service's process-wide settings in static members, and offers helpers for finding the
 * local address, saving app settings and Base64 text. OnStart sets downloadUrl and
 * internetCheckUrl from app settings, and sets maxDisplay from the database layer. GnuPG stores
 * GPGKeyId after generating a key. The download tick fetches files only while isPasswordOKay and
 * internetStatus are both true.
 */
using System;
using System.Net;
using System.Collections.Generic;
using qualavex.agent.net.service.logging;
using qualavex.agent.net.service.helper;
using Newtonsoft.Json.Linq;
using System.Configuration;
using System.Text;

namespace qualavex.agent.net.service.config
{
    public static class ConfigClass
    {
        public static string ipAddress { get; set; }
        public static string hostName { get; set; }
        public static Dictionary<string,string> brokerConfig { get; set; }
        /// <summary>
        /// When true, OnStart skips fetching the broker configuration at startup.
        /// </summary>
        public static bool isSetup { get; set; }
        public static string siteCode {get;set;}
        public static string password {get;set;}
        public static bool isPasswordOKay {get;set;}
        public static bool internetStatus { get; set; }
        public static bool hasConfig { get; set; }
        /// <summary>
        /// These two URLs are the defaults; OnStart replaces each one whenever the matching app
        /// setting is present.
        /// </summary>
        public static string downloadUrl = "https://broker.qualavex.example/download.php";
        public static string internetCheckUrl = "http://edi.results-server.example/public/";
        /// <summary>
        /// GnuPG.generateKeyPair sets this to the newest secret key id listed for the site code, or
        /// "-1" when none is listed.
        /// </summary>
        public static string GPGKeyId { get; set; }

        public static string proxyHost { get; set; }
        public static string proxyPort { get; set; }
        public static string proxyUser { get; set; }
        public static string proxyPassword { get; set; }
        public static int maxDisplay { get; set; }


        /// <summary>
        /// This method gets the local IP address. It returns the last IPv4
        /// address found, or the loopback address if none is available.
        /// </summary>
        /// <returns></returns>
        public static void setLocalIPAddress()
        {
            IPHostEntry host;
            string localIP = "";
            try
            {
                host = Dns.GetHostEntry(Dns.GetHostName());
                // hostName is set only when the lookup succeeds; after a failure it keeps its
                // earlier value.
                hostName = host.HostName;//name of host
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily.ToString() == "InterNetwork")
                    {
                        localIP = ip.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                //dns server may not be active so this appears.
                EventLoggingClass.LogMsg("Get DNS Host Entry problem detected. This is ignored. "+e.Message, "E", "S");
            }

            if (localIP == ""||localIP==null)
            {
                // With no IPv4 address, including after a failed lookup, the loopback address is
                // stored and the fallback is logged.
                localIP = "127.0.0.1";
                EventLoggingClass.LogMsg("CONFIG SET ERROR: no ip found. Using loopback address ... ", "E", "S");
                Console.WriteLine("CONFIG SET ERROR: no ip found. Using loopback address ... ");
            }
            ipAddress = localIP; 
        }


        /// <summary>
        /// Updates the local configuration.
        /// </summary>
        /// <param name="settingName"></param>
        /// <param name="settingValue"></param>
        public static void writeToAppConfig(string settingName, string settingValue)
        {
            //open current configfile as base.exe path
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing first leaves only the new value under the key; removing a key that is not
            // present does nothing.
            config.AppSettings.Settings.Remove(settingName);
            config.AppSettings.Settings.Add(settingName, settingValue);
            // Modified writes only the changed settings back to the executable's own .config file.
            config.Save(ConfigurationSaveMode.Modified);
            // Refreshing drops the cached section, so the next ConfigurationManager.AppSettings
            // read sees the saved value.
            ConfigurationManager.RefreshSection("appSettings");
        }

        public static string EncodeTo64(string toEncode)
        {
            // ASCII encoding turns any non-ASCII character into '?', so such text does not
            // round-trip; for example, "ab" becomes "YWI=".
            byte[] toEncodeAsBytes = System.Text.Encoding.ASCII.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }
        /// <summary>
        /// Decodes data from a base 64 to plaintext string.
        /// </summary>
        /// <param name="encodedData"></param>
        /// <returns></returns>
        public static string DecodeFrom64(string encodedData)
        {
            try
            {
                // Malformed Base64 throws a FormatException here, which the catch below handles.
                byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
                string returnValue = System.Text.Encoding.ASCII.GetString(encodedDataAsBytes);
                return returnValue;
            }
            catch (Exception e)
            {
                qualavex.agent.net.service.logging.EventLoggingClass.LogMsg("Unable to decode username/password: "+e.Message, "Error", "S");
                // Callers receive this fixed text in place of the decoded value, not an exception.
                return "Unable to decrypt data";
            }
        }


    }
}
