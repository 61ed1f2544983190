/*
 * Keeps the site's settings in static properties that link the settings window (through
 * SettingsWindowListener), the server (through ClientBroker) and the window controls.
 * readConfigurationFromServer fills the properties from a server dictionary. ResetSettings pushes
 * them into the listener and the radio buttons. SaveLocalSettings copies edited values back from
 * the listener and validates them, and SaveServerSettings sends them to the server.
 * GetStatusReportAction and GetDownloadInterval turn combo-box indexes into the server's strings,
 * the reverse of the switches in readConfigurationFromServer. SaveServerSettings only sends what
 * the properties hold, so edits reach the server only after SaveLocalSettings has copied them in.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using qualavex.agent.net.Broker;
using qualavex.agent.net.config;
using qualavex.agent.net.logging;
using qualavex.agent.net.messaging;
using Newtonsoft.Json;
using qualavex.agent.net.Properties;
using qualavex.agent.net.SettingsWizard;
using System.Threading;

namespace qualavex.agent.net.settings {
    public static class UserSettings {
        public static bool readOnce { get; set; }
        public static string txtSurgeryName { get; set; }
        public static string txtAddress1 { get; set; }
        public static string txtAddress2 { get; set; }
        public static string txtSuburb { get; set; }
        public static string txtPostCode { get; set; }
        public static string txtState { get; set; }
        public static string txtPhone { get; set; }
        public static string txtFirstName { get; set; }
        public static string txtLastName { get; set; }
        public static string txtSiteCode { get; set; }
        public static string txtPassword { get; set; }
        public static string txtProxy { get; set; }
        public static string txtPort { get; set; }
        public static string txtSavePath { get; set; }
        /// <summary>
        /// _cbSchedule is public and backs cbSchedule with no extra logic, so writing either has
        /// the same effect; 0 to 9 are schedule indexes and -1 means manual download.
        /// </summary>
        public static int _cbSchedule;
        public static int cbSchedule
        {
            get
            {
                return _cbSchedule;
            }
            set
            {
                _cbSchedule = value;
            }
        }
        public static string txtEmail { get; set; }
        /// <summary>
        /// Index 0, 1 or 2 for never, always and waitingFiles, as mapped by GetStatusReportAction.
        /// </summary>
        public static int cbStatusReport { get; set; }
        /// <summary>
        /// Set only from the server's keyId entry in this file.
        /// </summary>
        public static string gpgKeyId { get; set; } 
        public static bool downloadManual { get; set; }
        public static bool downloadAuto { get; set; }
        /// <summary>
        /// True when no proxy is used; it comes from an empty proxyHost on read and from the radio
        /// choice on local save.
        /// </summary>
        public static bool directInternetAccess { get; set; }
        public static bool notifyAlert { get; set; }
        /// <summary>
        /// Copies the settings window's current values into the static properties, then checks the
        /// proxy port and the schedule choice. It returns false after a message box when there is
        /// no config or internet, or when a check fails. The copies are made before the checks, so
        /// a false return still leaves them in place.
        /// </summary>
        public static bool SaveLocalSettings() {
            if (ConfigClass.hasConfig && ConfigClass.internetStatus) {
                txtSurgeryName              = SettingsWindowListener.Instance.txtSurgeryName;
                txtAddress1                 = SettingsWindowListener.Instance.txtAddress1;
                txtAddress2                 = SettingsWindowListener.Instance.txtAddress2;
                txtSuburb                   = SettingsWindowListener.Instance.txtSuburb;
                txtPostCode                 = SettingsWindowListener.Instance.txtPostCode;
                txtState                    = SettingsWindowListener.Instance.txtState;
                txtPhone                    = SettingsWindowListener.Instance.txtPhone;
                txtFirstName                = SettingsWindowListener.Instance.txtFirstName;
                txtLastName                 = SettingsWindowListener.Instance.txtLastName;
                txtProxy                    = SettingsWindowListener.Instance.txtProxy;
                txtPort                     = SettingsWindowListener.Instance.txtPort;
                txtSavePath                 = SettingsWindowListener.Instance.txtSavePath;
                cbSchedule                  = SettingsWindowListener.Instance.cbSchedules;
                txtEmail                    = SettingsWindowListener.Instance.txtEmail;
                cbStatusReport              = SettingsWindowListener.Instance.cbStatusReports;
                notifyAlert                 = SettingsWindowListener.Instance.chkNotifyAlert;

                // With the proxy option chosen the port must parse as an int: "8080" passes, while
                // "80a" or an empty string fails and clears both proxy and port.
                if (SettingsWindowListener.Instance.rdProxy) {
                    directInternetAccess    = false;
                    int port;
                    bool validPort;
                    validPort = int.TryParse(txtPort, out port);
                    if (validPort == false) {
                        txtProxy            = "";
                        txtPort             = "";
                        MessageBox.Show("Invalid Proxy Port.");
                        return false;
                    }
                } else {
                    // Direct access discards any proxy host and port typed in the window.
                    directInternetAccess    = true;
                    txtProxy                = "";
                    txtPort                 = "";
                }

                // Manual download stores -1 as the schedule, which GetDownloadInterval sends as
                // "-1".
                if (SettingsWindowListener.Instance.rdDownloadManual) {
                    downloadManual = true;
                    cbSchedule = -1;
                } else {
                    downloadManual = false;
                    // downloadAuto is only ever set to true in this file; whether downloads are
                    // manual is read from downloadManual.
                    downloadAuto = true;
                    // Automatic download needs an interval, and a listener value of -1 here stops
                    // the save with a prompt.
                    if (SettingsWindowListener.Instance.cbSchedules.ToString() == "-1") {
                        MessageBox.Show("Required download interval.");
                        return false;
                    }
                }
                return true;
            } else {
                MessageBox.Show("No internet service or existing configuration found. Please try again later.");
                return false;
            }
        }

        /// <summary>
        /// Sends all the properties except site code and key id to the server as one string
        /// dictionary, then asks the broker to save its config. It does nothing when
        /// ConfigClass.internetStatus is false. When setup is false the loading splash is shown
        /// with half-second pauses; on success or final failure the splash is hidden and the
        /// message cleared.
        /// </summary>
        public static void SaveServerSettings(bool setup) {
            if (ConfigClass.internetStatus) {
                // Keys must match those read in readConfigurationFromServer for values to
                // round-trip, and each is added once, since Dictionary.Add throws on a duplicate
                // key.
                var config = new Dictionary<string, string>();
                    config.Add("surgeryName",           txtSurgeryName);                    
                    config.Add("firstName",             txtFirstName);                    
                    config.Add("lastName",              txtLastName);                    
                    config.Add("address1",              txtAddress1);                    
                    config.Add("address2",              txtAddress2);                    
                    config.Add("suburb",                txtSuburb);                    
                    config.Add("postcode",              txtPostCode);                    
                    config.Add("state",                 txtState);                    
                    config.Add("phone",                 txtPhone);                    
                    config.Add("adminEmail",            txtEmail);                    
                    config.Add("proxyHost",             txtProxy);                    
                    config.Add("proxyPort",             txtPort);                    
                    // Indexes become server strings here, for example cbSchedule 4 becomes "7200"
                    // and cbStatusReport 2 becomes "waitingFiles".
                    config.Add("statusReportWeekly",    GetStatusReportAction(cbStatusReport));                    
                    config.Add("destinationDir",        txtSavePath);                    
                    config.Add("downloadInterval",      GetDownloadInterval(cbSchedule));
                        // The alert flag is sent as "1" or an empty string; on read only "1"
                        // counts as on.
                        if (notifyAlert)
                            config.Add("notifyDownloadWithAlert", "1");
                        else
                            config.Add("notifyDownloadWithAlert", "");
                if (setup == false) {
                    MessageListener.Instance.ReceiveMessage("Saving please wait ...");
                    Thread.Sleep(500);
                    WindowsHelper.loadingSplash.Show();
                    WindowsHelper.loadingSplash.Activate();
                    Thread.Sleep(500);
                }
                try {
                    // Both replies go through ToString and bool.Parse, so a reply other than true
                    // or false in any case throws FormatException and takes the retry path like
                    // any other error.
                    bool isSyncSuccess = bool.Parse(Broker.ClientBroker.setAllConfigValue(config, false).ToString());
                    bool isBrokerConfigSuccess = bool.Parse(Broker.ClientBroker.saveBrokerConfig().ToString());
                    // A refusal is handled as a failed reply: retried, then logged and reported.
                    if (!isSyncSuccess || !isBrokerConfigSuccess)
                        throw new Exception("The server did not save the settings.");
                    WindowsHelper.loadingSplash.Hide();
                    MessageListener.Instance.ReceiveMessage("");
                    // Success resets the shared counter so the next save starts with full retries.
                    tries = 3;
                } catch (Exception ex) {
                    // tries is static and shared by the recursive calls: from 3, failures bring it
                    // to 2, 1 and 0 with a retry each, so four attempts run before the error is
                    // logged and the counter reset to 3. Each retry with setup false shows the
                    // splash and waiting message again.
                    if (tries > 0) {
                        tries--;
                        SaveServerSettings(setup);
                    } else {
                        // only log the error once, after the retries are used up, and tell the user.
                        EventLoggingClass.LogMsg("Error at saveBrokerConfig: " + ex.StackTrace.ToString(), "E");
                        tries = 3;
                        WindowsHelper.loadingSplash.Hide();
                        MessageListener.Instance.ReceiveMessage("");
                        MessageBox.Show("Unable to save settings to the server. See log for details.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Retry budget for SaveServerSettings, reset to 3 after a success or after the last failed
        /// retry.
        /// </summary>
        public static int tries = 3;

        /// <summary>
        /// Fills the properties from a server config dictionary, and an empty dictionary changes
        /// nothing. For a non-empty one every key read below must be present, because the
        /// Dictionary indexer throws KeyNotFoundException on a missing key.
        /// </summary>
        public static void readConfigurationFromServer(Dictionary<string, string> config) {
            if (config.Count > 0) {
                gpgKeyId                    = config["keyId"];
                txtSurgeryName              = config["surgeryName"];
                txtSiteCode                 = config["siteCode"];
                txtAddress1                 = config["address1"];
                txtAddress2                 = config["address2"];
                txtSuburb                   = config["suburb"];
                txtPostCode                 = config["postcode"];
                txtState                    = config["state"];
                txtFirstName                = config["firstName"];
                txtLastName                 = config["lastName"];
                txtPhone                    = config["phone"];
                txtProxy                    = config["proxyHost"];
                txtPort                     = config["proxyPort"];
                txtSavePath                 = config["destinationDir"];

                if (config["notifyDownloadWithAlert"].ToString() == "1")
                    notifyAlert = true;
                else
                    notifyAlert = false;

                // Proxy mode follows the stored host alone: an empty proxyHost means direct access
                // whatever the port holds.
                if (txtProxy == "") directInternetAccess = true; else directInternetAccess = false;

                var downloadInterval        = config["downloadInterval"];
                // Maps the stored interval back to a schedule index, the reverse of
                // GetDownloadInterval: "7200" gives 4, and an unknown value, including an empty
                // string, falls to 0.
                switch (downloadInterval) {
                    case "900":
                        cbSchedule          = 0;
                        break;
                    case "1800":
                        cbSchedule          = 1;
                        break;
                    case "2700":
                        cbSchedule          = 2;
                        break;
                    case "3600":
                        cbSchedule          = 3;
                        break;
                    case "7200":
                        cbSchedule          = 4;
                        break;
                    case "10800":
                        cbSchedule          = 5;
                        break;
                    case "21600":
                        cbSchedule          = 6;
                        break;
                    case "43200":
                        cbSchedule          = 7;
                        break;
                    case "86400":
                        cbSchedule          = 8;
                        break;
                    case "15":
                        cbSchedule          = 9;
                        break;
                    case "-1":
                        cbSchedule          = -1;
                        break;
                    default:
                        cbSchedule          = 0;
                        break;
                }
                // Empty or "-1" means manual download and overrides the switch, so an empty value
                // ends with cbSchedule -1 rather than the default 0.
                if (config["downloadInterval"] == "" || config["downloadInterval"] == "-1") {
                    downloadManual = true;
                    cbSchedule = -1;
                }  else {            
                    downloadManual = false;
                    downloadAuto = true;
                }

                txtEmail                    = config["adminEmail"];

                // Unknown report settings fall back to index 0, the same as "never".
                switch (config["statusReportWeekly"]) {
                    case "never":
                        cbStatusReport      = 0;
                        break;
                    case "always":
                        cbStatusReport      = 1;
                        break;
                    case "waitingFiles":
                        cbStatusReport      = 2;
                        break;
                    default:
                        cbStatusReport      = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Maps the status-report index to the server's string; indexes other than 1 and 2 give
        /// "never", so an out-of-range value comes back as 0 on read.
        /// </summary>
        public static string GetStatusReportAction(int index) {
            switch (index) {
                case 0:
                    return ("never");
                case 1:
                    return ("always");
                case 2:
                    return ("waitingFiles");
                default:
                    return ("never");
            }
        }

        /// <summary>
        /// Maps the schedule index to the server's interval string; unknown indexes give "900",
        /// which reads back as index 0, while -1 is kept so manual mode survives a round trip.
        /// </summary>
        public static string GetDownloadInterval(int index) {
            switch (index) {
                case 0:
                    //Every 15 mins
                    return ("900");
                case 1:
                    //Every 30 mins
                    return ("1800");
                case 2:
                    //Every 45 mins
                    return ("2700");
                case 3:
                    //Every 1 hour
                    return ("3600");
                case 4:
                    //Every 2 hours
                    return ("7200");
                case 5:
                    //Every 3 hours
                    return ("10800");
                case 6:
                    //Every 6 hours
                    return ("21600");
                case 7:
                    //Every 12 hours
                    return ("43200");
                case 8:
                    //Every 24 hours
                    return ("86400");
                case 9:
                    //Every 15 seconds
                    return ("15");
                case -1:
                    //Set to Manual
                    return ("-1");
                default:
                    //Every 15 mins
                    return ("900");
            }
        }

        /// <summary>
        /// Writes the listener first, then sets the download radio buttons directly on the status
        /// or settings window and, while it is open, on the wizard page.
        /// </summary>
        public static void ResetSettings() {
            //These setting are passed to SettingsWindowListener and are used when the
            //Settings Window is loaded. This settings will be refreshed with
            //the parameters passed below. 
            SettingsWindowListener.Instance.siteCode(txtSiteCode);
            SettingsWindowListener.Instance.SavePath(txtSavePath);
            SettingsWindowListener.Instance.proxy(txtProxy);
            SettingsWindowListener.Instance.port(txtPort);
            SettingsWindowListener.Instance.Schedules(cbSchedule);
            SettingsWindowListener.Instance.SurgeryName(txtSurgeryName);
            SettingsWindowListener.Instance.Address1(txtAddress1);
            SettingsWindowListener.Instance.Address2(txtAddress2);
            SettingsWindowListener.Instance.Suburb(txtSuburb);
            SettingsWindowListener.Instance.State(txtState);
            SettingsWindowListener.Instance.Phone(txtPhone);
            SettingsWindowListener.Instance.PostCode(txtPostCode);
            SettingsWindowListener.Instance.FirstName(txtFirstName);
            SettingsWindowListener.Instance.LastName(txtLastName);
            SettingsWindowListener.Instance.Email(txtEmail);
            SettingsWindowListener.Instance.StatusReports(cbStatusReport);
            SettingsWindowListener.Instance.CheckBoxNotifyAlert(notifyAlert);

            //Checking which RADIO BUTTONS should be CHECKED on the GUI
            if (directInternetAccess) {
                //If directInternetAccess is true we CHECK Direct Internet Access
                //and we set the Proxy to FALSE aka UNCHECKED. 
                SettingsWindowListener.Instance.RadioInternet(directInternetAccess);
                SettingsWindowListener.Instance.RadioProxy(false);
            } else {
                //Else CHECK Proxy and set Direct Internet to FALSE aka UNCHECKED
                SettingsWindowListener.Instance.RadioInternet(false);
                SettingsWindowListener.Instance.RadioProxy(true);
            }

            // Radio state is chosen from downloadManual, as read from the site's config.
            // The casts depend on App.Metro: statusWindow must be a StatusWindow_Win8 under Metro
            // and settingsWindow a SettingsWindow otherwise, or an InvalidCastException is thrown.
            if (downloadManual) {
                SettingsWindowListener.Instance.RadioDownloadManual(true);
                SettingsWindowListener.Instance.RadioDownloadAuto(false);
                SettingsWindowListener.Instance.RadioDownloadAuto_Win8(false);
                if (App.Metro) {
                    StatusWindow_Win8 statusWin = (StatusWindow_Win8)(WindowsHelper.statusWindow);
                    statusWin.rdDownloadManually.IsChecked = true;
                    statusWin.rdDownloadManually.IsChecked = true;
                } else {
                    SettingsWindow settingsWin  = (SettingsWindow) (WindowsHelper.settingsWindow);
                    settingsWin.rdDownloadManually.IsChecked = true;
                    settingsWin.rdDownloadManually.IsChecked = true;
                }
                // The wizard page is touched only while the wizard is visible, and SetupPages[6]
                // must be a Page7_downloads or the cast throws InvalidCastException.
                if (WindowsHelper.SettingsWizardMain.Visibility == Visibility.Visible) {
                    Page7_downloads page7       = (Page7_downloads) WindowsHelper.SetupPages[6];
                    page7.rdDownloadManually.IsChecked                              = true;
                    page7.rdDownloadManually.IsChecked                              = true;
                }
            } else {
                SettingsWindowListener.Instance.RadioDownloadAuto(true);
                SettingsWindowListener.Instance.RadioDownloadAuto_Win8(true);
                SettingsWindowListener.Instance.RadioDownloadManual(false);
                SettingsWindowListener.Instance.Schedules(cbSchedule);
                if (App.Metro) {
                    StatusWindow_Win8 statusWin = (StatusWindow_Win8)(WindowsHelper.statusWindow);
                    statusWin.rdDownloads.IsChecked                                 = true;
                } else {
                    SettingsWindow settingsWin  = (SettingsWindow)(WindowsHelper.settingsWindow);
                    settingsWin.rdDownloads.IsChecked                               = true;
                }
                if (WindowsHelper.SettingsWizardMain.Visibility == Visibility.Visible) {
                    Page7_downloads page7       = (Page7_downloads)WindowsHelper.SetupPages[6];
                    page7.rdDownloadManually.IsChecked                              = false;
                    page7.rdDownloads.IsChecked                                     = true;
                }
            }
        }
    }

    /// <summary>
    /// Holds plain string properties only and has no behaviour of its own.
    /// </summary>
    public class UserObjectSettings {
        public string txtSiteCode { get; set; }
        public string txtSavePath { get; set; }
        public string txtSurgery { get; set; }
        public string InstalledTime { get; set; }
        public string address { get; set; }
        public string suburb { get; set; }
        public string phone { get; set; }
        public string contact { get; set; }
        public string platform { get; set; }
        public string installPath { get; set; }
    }
}
