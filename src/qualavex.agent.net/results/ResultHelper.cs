/*
 * Checks the server for waiting result files, downloads each one and reports progress in a
 * window's txtLastCheck label, a tray balloon and the recent-event list. getResults drives winNorm
 * and getResults_win8 drives win8; they follow the same steps and differ only in a few pause
 * lengths. A run checks ConfigClass.internetStatus, asks ClientBroker.getListOfFiles for a map of
 * keys to file names, and stops if the server reports no internet. Otherwise it calls
 * ClientBroker.downloadResultFile for each entry and finally stamps the label with the current
 * time. Helper.sleep calls between label writes pace the text so each step can be seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using qualavex.agent.net.Broker;
using qualavex.agent.net.config;
using qualavex.agent.net.helper;
using qualavex.agent.net.logging;
using qualavex.agent.net.messaging;
using Hardcodet.Wpf.TaskbarNotification;

namespace qualavex.agent.net.results {
    public static class ResultHelper {
        public static void getResults()
        {
            string noInternetMessage = "";
            WindowsHelper.winNorm.txtLastCheck.Text = "Checking ...";
            Helper.sleep(500);
            // Without local internet the method returns before contacting the server, so the label
            // keeps this message instead of a timestamp.
            if (ConfigClass.internetStatus == false)
            {
                WindowsHelper.winNorm.txtLastCheck.Text = "No internet, try again later.";
                Helper.sleep(500);
                return;
            }
            
            Dictionary<string, object> listOfFiles = ClientBroker.getListOfFiles();

            WindowsHelper.winNorm.txtLastCheck.Text = "Checking . .";
            Helper.sleep(500);
            // A "-1" key is the server's signal that it has no internet; this also returns early,
            // leaving the message in the label and the recent-event list.
            if (listOfFiles.ContainsKey("-1"))
            {
                noInternetMessage = "No internet on server side...check again later...";
                WindowsHelper.winNorm.txtLastCheck.Text = noInternetMessage;
                Helper.setBalloonNotificationTip("No internet connection", "Unable to reach Contoso Diagnostics Server to check results. Check your server internet connection", BalloonIcon.Warning, false);
                MessageListener.Instance.ReceiveRecentEventList(noInternetMessage);
                return;
            }
            
            Helper.sleep(500);

            if (listOfFiles.Count > 0)
            {
                WindowsHelper.winNorm.txtLastCheck.Text = "Downloading . . . ";
                Helper.sleep(500);

                // count shows how many files remain and counts down: with three entries the label
                // reads (3), then (2), then (1).
                var count = listOfFiles.Count;
                foreach (var item in listOfFiles)
                {
                    // These three writes add one dot each, half a second apart, before the
                    // download starts.
                    WindowsHelper.winNorm.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value;
                    Helper.sleep(500);
                    WindowsHelper.winNorm.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value + ". ";
                    Helper.sleep(500);
                    WindowsHelper.winNorm.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value + ". . ";
                    Helper.sleep(500);
                    // The value is passed as the file name and the key as the second argument; a
                    // false result marks only this file as failed and the loop goes on with the
                    // next entry.
                    var result = ClientBroker.downloadResultFile(item.Value.ToString(), item.Key);
                    if (result == true)
                    {
                        WindowsHelper.winNorm.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value + ". . . ";
                        Helper.sleep(500);
                        WindowsHelper.winNorm.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value + ". . . Done";
                        Helper.sleep(500);
                        
                        // Balloon and event text use the name without its extension, so report.pdf
                        // appears as Downloaded report.
                        Helper.setBalloonNotificationTip("You've got Contoso Diagnostics results!", "Downloaded " + Path.GetFileNameWithoutExtension(item.Value.ToString()), BalloonIcon.Info, false);
                        Helper.sleep(2000);
                        MessageListener.Instance.ReceiveRecentEventList("Downloaded " + Path.GetFileNameWithoutExtension(item.Value.ToString()));
                    }
                    else
                    {
                        WindowsHelper.winNorm.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value + ". . . Failed";
                        Helper.sleep(3000);
                        MessageListener.Instance.ReceiveRecentEventList("Failed to download " + item.Value);
                    }
                    count--;
                }
            }
            else
            {
                // An empty list still runs a short checking animation before the timestamp is
                // written.
                WindowsHelper.winNorm.txtLastCheck.Text = "Checking . . .  ";
                Helper.sleep(500);
                WindowsHelper.winNorm.txtLastCheck.Text = "Checking . . .  No files found";
                Helper.sleep(500);
            }
            Helper.sleep(500);
            // Only runs that reach this point replace the status text with the current local time
            // of the last check.
            WindowsHelper.winNorm.txtLastCheck.Text = DateTime.Now.ToString();
        }

        /// <summary>
        /// Same sequence as getResults against WindowsHelper.win8, with a 500 ms pause after a
        /// successful download and 2000 ms after a failure instead of 2000 and 3000.
        /// </summary>
        public static void getResults_win8()
        {
            string noInternetMessage = "";
            WindowsHelper.win8.txtLastCheck.Text = "Checking ...";
            Helper.sleep(500);
            if (ConfigClass.internetStatus == false)
            {
                WindowsHelper.win8.txtLastCheck.Text = "No internet, try again later.";
                Helper.sleep(500);
                return;
            }

            Dictionary<string, object> listOfFiles = ClientBroker.getListOfFiles();

            WindowsHelper.win8.txtLastCheck.Text = "Checking . .";
            Helper.sleep(500);
            // As in getResults, the "-1" key ends the run before any download.
            if (listOfFiles.ContainsKey("-1"))
            {
                noInternetMessage = "No internet on server side...check again later...";
                WindowsHelper.win8.txtLastCheck.Text = noInternetMessage;
                Helper.setBalloonNotificationTip("No internet connection", "Unable to reach Contoso Diagnostics Server to check results. Check your server internet connection", BalloonIcon.Warning, false);
                MessageListener.Instance.ReceiveRecentEventList(noInternetMessage);
                return;
            }

            Helper.sleep(500);

            if (listOfFiles.Count > 0)
            {
                WindowsHelper.win8.txtLastCheck.Text = "Downloading . . . ";
                Helper.sleep(500);

                var count = listOfFiles.Count;
                foreach (var item in listOfFiles)
                {
                    WindowsHelper.win8.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value;
                    Helper.sleep(500);
                    WindowsHelper.win8.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value + ". ";
                    Helper.sleep(500);
                    WindowsHelper.win8.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value + ". . ";
                    Helper.sleep(500);
                    var result = ClientBroker.downloadResultFile(item.Value.ToString(), item.Key);
                    if (result == true)
                    {
                        WindowsHelper.win8.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value + ". . . ";
                        Helper.sleep(500);
                        WindowsHelper.win8.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value + ". . . Done";
                        Helper.sleep(500);

                        Helper.setBalloonNotificationTip("You've got Contoso Diagnostics results!", "Downloaded " + Path.GetFileNameWithoutExtension(item.Value.ToString()), BalloonIcon.Info, false);
                        Helper.sleep(500);                      
                        MessageListener.Instance.ReceiveRecentEventList("Downloaded " + Path.GetFileNameWithoutExtension(item.Value.ToString()));
                    }
                    else
                    {
                        WindowsHelper.win8.txtLastCheck.Text = "Downloading (" + count + ") . . . " + item.Value + ". . . Failed";
                        Helper.sleep(2000);
                        MessageListener.Instance.ReceiveRecentEventList("Failed to download " + item.Value);
                    }
                    // count drops after every entry, success or failure, so it matches the entries
                    // still to go.
                    count--;
                }
            }
            else
            {
                WindowsHelper.win8.txtLastCheck.Text = "Checking . . .  ";
                Helper.sleep(500);
                WindowsHelper.win8.txtLastCheck.Text = "Checking . . .  No files found";
                Helper.sleep(500);
            }
            Helper.sleep(500);
            WindowsHelper.win8.txtLastCheck.Text = DateTime.Now.ToString();
        }
    }
}
