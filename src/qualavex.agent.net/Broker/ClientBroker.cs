/*
 * Wraps request and reply calls made through ConfigClass.client. Each method sends a named command
 * ("GetConfigValue", "SetConfigKeyValue", "SaveConfig", "DownloadFiles", "GetListOfFiles") with a
 * string, dictionary or null payload, then turns the reply's text into a bool, a string or a
 * dictionary. Setting values and saving them are separate commands, so the set methods can follow
 * the set with a SaveConfig. The static config dictionary is filled only by initialiseBroker, and
 * no other method here reads it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using qualavex.agent.net.config;
using qualavex.agent.net.logging;
using Newtonsoft.Json;


namespace qualavex.agent.net.Broker
{
    public static class ClientBroker
    {
        /// <summary>
        /// Null until initialiseBroker runs. None of the other methods in this class read or write
        /// it.
        /// </summary>
        public static Dictionary<String, String> config { get; set; }

        /// <summary>
        /// Replaces config with a new dictionary of seventeen fixed keys, each mapped to an empty
        /// string, so any values held before are discarded.
        /// </summary>
        public static void initialiseBroker()
        {
            config = new Dictionary<String, String>
                                        {
                                            {"siteCode", ""},
                                            {"keyId", ""},
                                            {"surgeryName", ""},
                                            {"firstName", ""},
                                            {"lastName", ""},
                                            {"address1", ""},
                                            {"address2", ""},
                                            {"suburb", ""},
                                            {"postcode", ""},
                                            {"state", ""},
                                            {"phone", ""},
                                            {"adminEmail", ""},
                                            {"statusReportWeekly", ""},
                                            {"downloadInterval", ""},
                                            {"destinationDir", ""},
                                            {"notifyDownloadWithIcon",""},
                                            {"notifyDownloadWithAlert", ""}                                         
                                        };
        }

        /// <summary>
        /// Sends the key as the payload of "GetConfigValue" and returns the reply as text. Nothing
        /// is caught here, so a failed request, or a null reply reaching ToString, throws to the
        /// caller.
        /// </summary>
        public static String getConfigValue(String type)
        {
            return ConfigClass.client.requestReplyMessage("GetConfigValue", type).ToString();
        }

        /// <summary>
        /// Sends one key/value pair. A reply other than "True" or "False" (case and surrounding
        /// spaces ignored) is logged and gives false. With saveToBroker set, the result is true
        /// only when both the set and the save succeed.
        /// </summary>
        public static Boolean setConfigValue(String type, String value,Boolean saveToBroker)
        {
            try
            {
                Dictionary<String, String> values = new Dictionary<string, string>();
                // One pair travels in the same dictionary payload that setAllConfigValue uses for
                // many pairs.
                values.Add(type, value);

                Boolean valueSet; 
                string reply = ConfigClass.client.requestReplyMessage("SetConfigKeyValue", values).ToString();

                valueSet = Boolean.Parse(reply);

                if (saveToBroker)
                {
                    // saveBrokerConfig runs before valueSet is checked, so SaveConfig is sent even
                    // when the set reply was False.
                    return saveBrokerConfig() && valueSet;
                }

                return valueSet;
            }
            catch (Exception ex)
            {
                // Logs the stack trace only, not the exception message.
                EventLoggingClass.LogMsg("Error at saving data setConfigValue: " + ex.StackTrace.ToString(), "E");
                return false;
            }
        }

        /// <summary>
        /// Sends every pair of allConfig in one "SetConfigKeyValue" request, then optionally saves.
        /// </summary>
        public static Boolean setAllConfigValue(Dictionary<String, String> allConfig, Boolean saveToBroker)
        {
            try
            {
                // A reply other than "True" or "False" throws into the catch and gives false.
                string reply = ConfigClass.client.requestReplyMessage("SetConfigKeyValue", allConfig).ToString();

                if (saveToBroker)
                {
                    // The save is sent before the reply is parsed. Because && short-circuits, the
                    // reply is parsed only when the save returned true, so a malformed reply after
                    // a failed save gives false without an exception.
                    return saveBrokerConfig() && Boolean.Parse(reply);
                }

                return Boolean.Parse(reply);
            }
            catch (Exception e)
            {
                EventLoggingClass.LogMsg("Error at saving data setAllConfigValue: " + e.StackTrace.ToString(), "E");
                return false;
            }

        }

        public static Boolean saveBrokerConfig()
        {
            // Sends "SaveConfig" with an empty payload. Nothing is caught here: a reply other than
            // True or False throws FormatException, which inside setConfigValue or
            // setAllConfigValue lands in their catch and gives false.
            string reply = ConfigClass.client.requestReplyMessage("SaveConfig", "").ToString();
            return Boolean.Parse(reply);
        }
        /// <summary>
        /// Asks for one file by sending its name and id under the keys "filename" and "fileId".
        /// downloadResultFiles sends the same command with a null payload. Errors from the request
        /// or from parsing the reply reach the caller.
        /// </summary>
        public static Boolean downloadResultFile(String filename, string fileId)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("filename", filename);
            values.Add("fileId", fileId);
            object result = ConfigClass.client.requestReplyMessage("DownloadFiles", values);
            return Boolean.Parse(result.ToString());
        }

        public static Boolean downloadResultFiles()
        {
            object result = ConfigClass.client.requestReplyMessage("DownloadFiles", null);
            return Boolean.Parse(result.ToString());
        }

        public static Dictionary<String, Object> getListOfFiles()
        {
            try
            {
                // The reply's text must be a JSON object. Its values are typed object, so Json.NET
                // hands back nested objects and arrays as its own token types.
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(ConfigClass.client.requestReplyMessage("GetListOfFiles", null).ToString());
            }
            catch (Exception e)
            {
                // Any failure, in the request or in parsing, logs the message and gives an empty
                // dictionary instead of throwing.
                EventLoggingClass.LogMsg("Error at getting the list of files: " + e.Message, "E");
                return new Dictionary<string, object>();
            }
        }
    }
}
