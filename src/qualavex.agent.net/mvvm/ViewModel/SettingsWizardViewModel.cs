/*
 * A multi-page setup wizard that moves through a fixed list of twelve pages. It tracks the current
 * page in the shared index WindowsHelper.SetupPageNo and shows WindowsHelper.SetupPages[index] in
 * the wizard window's transition control. Next first increments the index, then either shows that
 * page or runs a step handler. The handler validates input or talks to the background service
 * through ConfigClass.client, and on failure sets the index back to the page still on screen so
 * that Next retries. Button states, texts and step tick/cross marks are pushed through the
 * SettingsWizardListener and SettingsWindowListener singletons. The final steps generate and send
 * a key, save settings and then hide the wizard.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using System.ComponentModel;
using qualavex.agent.net.SettingsWizard;
using System.Diagnostics;
using qualavex.agent.net.WpfPageTransitions;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using qualavex.agent.net.messaging;
using qualavex.agent.net.helper;
using System.Threading.Tasks;
using qualavex.agent.net.Common;
using qualavex.agent.net.config;
using System.Collections.Generic;
using qualavex.agent.net.settings;
using qualavex.agent.net.Views;
using System.ServiceProcess;
using Newtonsoft.Json;
using qualavex.agent.net.logging;

namespace qualavex.agent.net.mvvm.ViewModel
{
	public class SettingsWizardViewModel : ViewModelBase
	{
		/// <summary>
		/// Bound to the wizard's Next button; like the other commands here, its can-execute
		/// delegate always returns true, so enabling and disabling are driven through
		/// SettingsWizardListener rather than CanExecute.
		/// </summary>
		public ICommand nextPage
		{
			get;
			private set;
		}

		/// <summary>
		/// Receives the window's closing arguments; its handler always cancels the close, so the
		/// window can only be dismissed through cancelBtn or the finish path.
		/// </summary>
		public ICommand closeWindow
		{
			get;
			private set;
		}

		public ICommand loadedWindow
		{
			get;
			private set;
		}

		public ICommand prevPage
		{
			get;
			private set;
		}

		/// <summary>
		/// Takes CancelEventArgs so the same handler can serve both a button and a closing event; a
		/// null argument is allowed.
		/// </summary>
		public ICommand cancelBtn
		{
			get;
			private set;
		}

		/// <summary>
		/// Each command only forwards to the matching private handler below, so all wizard
		/// behaviour lives in those methods.
		/// </summary>
		public SettingsWizardViewModel()
		{
			nextPage = new RelayCommand(delegate
			{
				nextPageEvent();
			}, delegate
			{
				return true;
			});
			prevPage = new RelayCommand(delegate
			{
				prevPageEvent();
			}, delegate
			{
				return true;
			});
			closeWindow = new RelayCommand<CancelEventArgs>(delegate(CancelEventArgs s)
			{
				windowClosing(s);
			}, (CancelEventArgs s) => true);
			loadedWindow = new RelayCommand<RoutedEventArgs>(delegate(RoutedEventArgs s)
			{
				loadedWindowEvent(s);
			}, (RoutedEventArgs s) => true);
			cancelBtn = new RelayCommand<CancelEventArgs>(delegate(CancelEventArgs s)
			{
				cancelBtnEvent(s);
			}, (CancelEventArgs s) => true);
		}

		private void windowClosing(CancelEventArgs s)
		{
			// Setting Cancel keeps the wizard open; leaving setup goes through cancelBtnEvent, or
			// through page4Finish, which hides the window instead of closing it.
			s.Cancel = true;
		}

		/// <summary>
		/// Runs the service executable with "-uninstall" elevated and blocks until it exits; the
		/// path is resolved the same way as in installService.
		/// </summary>
		private void cancelService()
		{
			string path = Assembly.GetExecutingAssembly().Location;
			string serviceExeName = "qualavex.agent.net.service.exe";
			// DirectoryInfo is built from the assembly's file path, so the first Parent is the
			// folder holding the assembly, and each further Parent climbs one level.
			DirectoryInfo directoryInfo = new DirectoryInfo(path);
			if (Debugger.IsAttached)
			{
				// Under a debugger the service build output is looked for four levels up, e.g.
				// ...\solution\agent.net\bin\debug\app.exe climbs to ...\solution and then into
				// agent.net.service\bin\debug.
				directoryInfo = directoryInfo.Parent.Parent.Parent.Parent;
				path = directoryInfo.FullName + "\\agent.net.service\\bin\\debug\\" + serviceExeName;
			}
			else
			{
				// In an installed layout the service folder is a sibling of the application's
				// folder: C:\x\app\app.exe gives C:\x\agent.net.service\<exe>.
				directoryInfo = directoryInfo.Parent.Parent;
				path = directoryInfo.FullName + "\\agent.net.service\\" + serviceExeName;
			}
			Process process = new Process();
			process.StartInfo.FileName = path;
			process.StartInfo.Arguments = "-uninstall";
			// UseShellExecute with the "runas" verb makes Windows ask for elevation, which
			// installing or removing a service requires; WaitForExit then blocks the calling
			// thread until the child ends.
			process.StartInfo.UseShellExecute = true;
			process.StartInfo.Verb = "runas";
			process.EnableRaisingEvents = true;
			process.Start();
			process.WaitForExit();
			process.Dispose();
		}

		private void cancelBtnEvent(CancelEventArgs e)
		{
			// ConfigClass.shutdown works as a re-entrancy guard, so a second cancel request while
			// the confirmation box is open is ignored.
			if (ConfigClass.shutdown)
			{
				return;
			}
			ConfigClass.shutdown = true;
			// Re-shows the page for the current index before asking, so the dialog appears over
			// the page the index points to.
			changePage(WindowsHelper.SetupPageNo);
			string messageBoxText = "Do you really want to quit?";
			string caption = "EllaTro Results Delivery";
			// The default button is Cancel, so pressing Enter keeps the wizard running.
			MessageBoxResult messageBoxResult = MessageBox.Show(messageBoxText, caption, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, MessageBoxResult.Cancel);
			if (messageBoxResult == MessageBoxResult.OK)
			{
				// The cleanup runs in a finally block after an empty try, so it happens in full
				// once OK is chosen; the icon is disposed and the single-instance mutex released
				// before the application shuts down.
				try
				{
				}
				finally
				{
					ConfigClass.notificationIcon.Dispose();
					App._instanceMutex.ReleaseMutex();
					ConfigClass.shutdown = false;
					Application.Current.Shutdown();
				}
			}
			else
			{
				ConfigClass.shutdown = false;
				// e is null when the command fires without closing arguments; otherwise cancelling
				// it keeps the window open.
				if (e != null)
				{
					e.Cancel = true;
				}
			}
		}

		/// <summary>
		/// Hides the connection-step marks, then moves the index back, skipping the connection
		/// pages that only Next's handlers lead into.
		/// </summary>
		private void prevPageEvent()
		{
			SettingsWizardListener.Instance.ReceiveStep1Tick("hidden");
			SettingsWizardListener.Instance.ReceiveStep1Cross("hidden");
			SettingsWizardListener.Instance.ReceiveStep2Cross("hidden");
			SettingsWizardListener.Instance.ReceiveStep2Tick("hidden");
			SettingsWizardListener.Instance.ReceiveStep3Cross("hidden");
			SettingsWizardListener.Instance.ReceiveStep3Tick("hidden");
			// The index is decremented before any checks, so the checks below see the page being
			// returned to.
			WindowsHelper.SetupPageNo--;
			if (WindowsHelper.SetupPageNo > 0)
			{
				SettingsWizardListener.Instance.ReceivePrevButtonState("Visible");
			}
			else
			{
				SettingsWizardListener.Instance.ReceivePrevButtonState("Hidden");
			}
			// Finish is only shown when an existing configuration was found; stepping back
			// restores Next and returns to the connection-choice page.
			if (SettingsWizardListener.Instance.nextButtonText == "Finish" && WindowsHelper.SetupPageNo == 3)
			{
				SettingsWizardListener.Instance.ReceiveNextButtonText("Next");
				WindowsHelper.SetupPageNo = 2;
			}
			if (SettingsWizardListener.Instance.nextButtonText == "Finish")
			{
				SettingsWizardListener.Instance.ReceiveNextButtonText("Next");
			}
			// Indices 3 and 4 are reached only via the connection step, so going back from the
			// site-configuration page (5 → 4) lands on page 2, where the connection is chosen
			// again.
			if (WindowsHelper.SetupPageNo == 3 || WindowsHelper.SetupPageNo == 4)
			{
				WindowsHelper.SetupPageNo = 2;
			}
			SettingsWizardListener.Instance.ReceiveNextButtonState(true);
			changePage(WindowsHelper.SetupPageNo);
		}

		/// <summary>
		/// Order of adding matters: each page's position in SetupPages is the index that
		/// SetupPageNo and the switch in nextPageEvent refer to, from 0 (introduction) to 11 (key
		/// setup).
		/// </summary>
		private void loadedWindowEvent(RoutedEventArgs rea)
		{
			WindowsHelper.SetupPages.Add(new Page1_introduction());
			WindowsHelper.SetupPages.Add(new Page2_agreement());
			WindowsHelper.SetupPages.Add(new Page3_service());
			WindowsHelper.SetupPages.Add(new Page4_existconfig());
			WindowsHelper.SetupPages.Add(new Page5_install());
			WindowsHelper.SetupPages.Add(new Page6_siteconfig());
			WindowsHelper.SetupPages.Add(new Page7_downloads());
			WindowsHelper.SetupPages.Add(new Page8_details());
			WindowsHelper.SetupPages.Add(new Page9_status());
			WindowsHelper.SetupPages.Add(new Page10_startup());
			WindowsHelper.SetupPages.Add(new Page11_request());
			WindowsHelper.SetupPages.Add(new Page12_gpgpki());
			// Resets the navigation buttons and hides every step and key mark before the first
			// page is shown.
			SettingsWizardListener.Instance.ReceiveNextButtonState(true);
			SettingsWizardListener.Instance.ReceiveNextButtonText("Next");
			SettingsWizardListener.Instance.ReceiveStep1Tick("hidden");
			SettingsWizardListener.Instance.ReceiveStep1Cross("hidden");
			SettingsWizardListener.Instance.ReceiveStep2Cross("hidden");
			SettingsWizardListener.Instance.ReceiveStep2Tick("hidden");
			SettingsWizardListener.Instance.ReceiveStep3Cross("hidden");
			SettingsWizardListener.Instance.ReceiveStep3Tick("hidden");
			SettingsWizardListener.Instance.ReceiveGpg1Tick("hidden");
			SettingsWizardListener.Instance.ReceiveGpg1Cross("hidden");
			SettingsWizardListener.Instance.ReceiveGpg2Cross("hidden");
			SettingsWizardListener.Instance.ReceiveGpg2Tick("hidden");
			SettingsWizardListener.Instance.ReceiveGpg3Cross("hidden");
			SettingsWizardListener.Instance.ReceiveGpg3Tick("hidden");
			WindowsHelper.SetupPageNo = 0;
			changePage(0);
		}

		/// <summary>
		/// Casts the stored main window to the concrete wizard window type to reach its transition
		/// control; number must be a valid index into SetupPages.
		/// </summary>
		private void changePage(int number)
		{
			SettingsWizardMain_Win8 wizardWindow = (SettingsWizardMain_Win8)WindowsHelper.SettingsWizardMain;
			wizardWindow.pageTransitionControl.ShowPage(WindowsHelper.SetupPages[number]);
		}

		/// <summary>
		/// The index is advanced before the switch; a step handler that rejects its input sets it
		/// back, so the displayed page and the index agree again.
		/// </summary>
		private void nextPageEvent()
		{
			WindowsHelper.SetupPageNo++;
			if (WindowsHelper.SetupPageNo > 0)
			{
				SettingsWizardListener.Instance.ReceivePrevButtonState("Visible");
			}
			switch (WindowsHelper.SetupPageNo)
			{
			// Entering page 2 also opens the help window beside the wizard, 637 units to the right
			// of its left edge and aligned with its top.
			case 2:
				WindowsHelper.helpWin.Left = WindowsHelper.SettingsWizardMain.Left + 637.0;
				WindowsHelper.helpWin.Top = WindowsHelper.SettingsWizardMain.Top;
				WindowsHelper.helpWin.Show();
				WindowsHelper.helpWin.Focus();
				changePage(WindowsHelper.SetupPageNo);
				break;
			// Index 3 is not shown directly: page3Connection chooses between a remote server, a
			// refusal, or a local install at index 4.
			case 3:
				page3Connection();
				break;
			case 4:
				page4Finish();
				break;
			// Reached only after the no-config branches set the index to 4, so Next from there
			// shows the site-configuration page.
			case 5:
				changePage(WindowsHelper.SetupPageNo);
				break;
			case 6:
				page6siteConfig();
				break;
			case 7:
				page7downloads();
				break;
			case 8:
			case 9:
			case 10:
				changePage(WindowsHelper.SetupPageNo);
				break;
			// The last page is shown first, then finishSetup runs synchronously on the UI thread
			// and ends the wizard.
			case 11:
				changePage(WindowsHelper.SetupPageNo);
				finishSetup();
				break;
			// Covers index 1 and any value not listed above.
			default:
				changePage(WindowsHelper.SetupPageNo);
				break;
			}
		}

		/// <summary>
		/// Runs the closing steps in order: key pair, public key upload, settings save, then a test
		/// download; key and download failures are reported but never stop setup.
		/// </summary>
		private void finishSetup()
		{
			Mouse.OverrideCursor = Cursors.Wait;
			SettingsWizardListener.Instance.ReceiveNextButtonState(false);
			SettingsWizardListener.Instance.ReceivePrevButtonState("hidden");
			// Each request reply is turned into a string and parsed as a boolean, so the service
			// is expected to answer "true" or "false".
			string keyPairReply = ConfigClass.client.requestReplyMessage("GenerateKeyPair", "")
				.ToString()
				.ToLower();
			bool keyPairMade = bool.Parse(keyPairReply);
			SettingsWizardListener.Instance.ReceiveGpg1Tick(keyPairMade ? "visible" : "hidden");
			SettingsWizardListener.Instance.ReceiveGpg1Cross(keyPairMade ? "hidden" : "visible");
			// Thread.Sleep blocks the UI thread, pausing between steps.
			Thread.Sleep(1000);
			string keySentReply = ConfigClass.client.requestReplyMessage("SendPublicKey", "")
				.ToString()
				.ToLower();
			bool keySent = bool.Parse(keySentReply);
			SettingsWizardListener.Instance.ReceiveGpg2Tick(keySent ? "visible" : "hidden");
			SettingsWizardListener.Instance.ReceiveGpg2Cross(keySent ? "hidden" : "visible");
			if (!keyPairMade || !keySent)
			{
				// Like a failed test download, this does not stop setup; the key can be generated and
				// sent again from the settings.
				MessageBox.Show("Unable to generate or send the site's key.\nResults cannot be downloaded until it is generated and sent again from the settings. This installation will complete.");
			}
			Thread.Sleep(1000);
			// Marking the configuration present comes before saving, and the server settings, log
			// entry and save-path message follow only when the local save returns true.
			ConfigClass.hasConfig = true;
			if (UserSettings.SaveLocalSettings())
			{
				UserSettings.SaveServerSettings(true);
				DispatchInvokeHelper.setRecentEventList("Settings saved.");
				MessageListener.Instance.ReceiveSaveToPathMessage(UserSettings.txtSavePath);
			}
			Thread.Sleep(1000);
			// The test download result only decides which mark is shown and whether a warning
			// appears; page4Finish runs either way.
			bool testFileDownloaded = bool.Parse(ConfigClass.client.requestReplyMessage("DownloadTestFile", "").ToString());
			if (testFileDownloaded)
			{
				SettingsWizardListener.Instance.ReceiveGpg3Tick("visible");
			}
			else
			{
				SettingsWizardListener.Instance.ReceiveGpg3Cross("visible");
				MessageBox.Show("Unable to test downloads.\nYour internet connection may be inactive. This installation will complete.");
			}
			Mouse.OverrideCursor = Cursors.Arrow;
			page4Finish();
		}

		/// <summary>
		/// The next button is re-enabled first because the earlier steps may have disabled it.
		/// </summary>
		private void page3Connection()
		{
			SettingsWizardListener.Instance.ReceiveNextButtonState(true);
			// A true list-box state means the user chose to connect to a server found on the
			// network rather than install locally.
			if (SettingsWizardListener.Instance.ServerListBoxState)
			{
				remoteConnection();
			}
			else if (checkIfServiceExist())
			{
				// A local service already being registered rules out the local option; setting the
				// index back to 2 leaves page 2 on screen so the user can pick the remote choice.
				MessageBox.Show("EllaTro EDI Service is already installed on this PC.\nPlease choose the other option \"Another computer on this network\".\n");
				WindowsHelper.SetupPageNo = 2;
			}
			else
			{
				// Index 4 is shown before localConnection starts, so the install progress marks
				// are visible while the service is installed and connected.
				WindowsHelper.SetupPageNo = 4;
				changePage(WindowsHelper.SetupPageNo);
				localConnection();
			}
		}

		/// <summary>
		/// Ends the wizard: records in the app configuration that setup is done and which server
		/// host to use, tells the service setup is finished, hides the wizard and resets the shared
		/// flags and index for the main application.
		/// </summary>
		private void page4Finish()
		{
			try
			{
				WindowsHelper.helpWin.Close();
				Helper.writeToAppConfig("cSetup", "false");
				Helper.writeToAppConfig("cServerHost", ConfigClass.serverIP);
				ConfigClass.client.sendMessage("FinishSetup", "");
				WindowsHelper.SettingsWizardMain.Hide();
				// The index goes back to 0 so a later run of the wizard starts from the first
				// page.
				WindowsHelper.SetupPageNo = 0;
				UserSettings.readOnce = false;
				ConfigClass.hasConfig = false;
				ConfigClass.isSetup = false;
				ConfigClass.mainWindowShow = true;
				WindowsHelper.statusWindow.Hide();
				Helper.setBalloonNotificationTip("EllaTro Results Delivery", "Application has been minimised to system tray.", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info, true);
			}
			catch (Exception ex)
			{
				// Any exception in the block above, not only a failed configuration write, lands
				// here, is logged and reported as needing elevated rights.
				WindowsHelper.connectionWindow.Hide();
				EventLoggingClass.LogMsg("Unable to write to configuration file. " + ex.Message, "E");
				string messageBoxText = "WARNING: Unable to write to configuration file.\nThis require elevated privileges.\nPlease run as Administrator or equivalent.\n";
				string caption = "EllaTro Results Delivery";
				MessageBox.Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Hand);
				// Exits with code 1 right away, without the cleanup done on the cancel path.
				Environment.Exit(1);
			}
		}

		/// <summary>
		/// Reached with the index at 6 while the site-configuration page (index 5) is shown; every
		/// rejection sets the index back to 5 so the page stays valid for a retry.
		/// </summary>
		private void page6siteConfig()
		{
			// Both empty and null count as missing for the site code and password.
			if (SettingsWindowListener.Instance.txtSiteCode == "" || SettingsWindowListener.Instance.txtPassword == "" || SettingsWindowListener.Instance.txtSiteCode == null || SettingsWindowListener.Instance.txtPassword == null)
			{
				MessageBox.Show("Please enter your site code and password first.");
				WindowsHelper.SetupPageNo = 5;
				return;
			}
			if (!SettingsWindowListener.Instance.rdInternet2 && !SettingsWindowListener.Instance.rdProxy2)
			{
				MessageBox.Show("Please choose internet access details");
				WindowsHelper.SetupPageNo = 5;
				return;
			}
			Mouse.OverrideCursor = Cursors.Wait;
			Dictionary<string, string> credentials = new Dictionary<string, string>();
			credentials.Add("siteCode", SettingsWindowListener.Instance.txtSiteCode);
			credentials.Add("password", SettingsWindowListener.Instance.txtPassword);
			// Direct internet access and a proxy choice with no host both send empty proxy values;
			// only a proxy with a host sends the host and port fields.
			if (SettingsWindowListener.Instance.rdInternet2)
			{
				credentials.Add("proxyHost", "");
				credentials.Add("proxyPort", "");
			}
			else if (SettingsWindowListener.Instance.txtProxy != null)
			{
				credentials.Add("proxyHost", SettingsWindowListener.Instance.txtProxy);
				credentials.Add("proxyPort", SettingsWindowListener.Instance.txtPort);
			}
			else
			{
				credentials.Add("proxyHost", "");
				credentials.Add("proxyPort", "");
			}
			// The reply is either an int, which counts as rejected credentials, or something whose
			// string form is a JSON object of configuration keys and values.
			object reply = ConfigClass.client.requestReplyMessage("SaveCredentials", credentials);
			if (reply.GetType() == typeof(int))
			{
				MessageBox.Show("Invalid siteCode and password");
				WindowsHelper.SetupPageNo = 5;
				Mouse.OverrideCursor = Cursors.Arrow;
				return;
			}
			// A null result from deserialising is reported as a download or network problem, kept
			// apart from rejected credentials.
			Dictionary<string, string> siteConfig = JsonConvert.DeserializeObject<Dictionary<string, string>>(reply.ToString());
			if (siteConfig == null)
			{
				MessageBox.Show("Unable to download site configurations. Please check internet or proxy settings.");
				WindowsHelper.SetupPageNo = 5;
				Mouse.OverrideCursor = Cursors.Arrow;
				return;
			}
			// One entry or none is treated as rejected credentials; more than one is applied, the
			// settings are reset and the downloads page (index 6) is shown.
			if (siteConfig.Count > 1)
			{
				UserSettings.readConfigurationFromServer(siteConfig);
				UserSettings.ResetSettings();
				WindowsHelper.SetupPageNo = 6;
				changePage(WindowsHelper.SetupPageNo);
			}
			else
			{
				MessageBox.Show("Invalid siteCode and password");
				WindowsHelper.SetupPageNo = 5;
				Mouse.OverrideCursor = Cursors.Arrow;
				return;
			}
			Mouse.OverrideCursor = Cursors.Arrow;
		}

		/// <summary>
		/// Validates the download options with the index at 7 while page 6 is shown; any rejection
		/// sets it back to 6.
		/// </summary>
		private void page7downloads()
		{
			if (SettingsWindowListener.Instance.txtSavePath == null || SettingsWindowListener.Instance.txtSavePath == "")
			{
				MessageBox.Show("Please choose a destination folder to save your results");
				WindowsHelper.SetupPageNo = 6;
				return;
			}
			// The existence check is asked of the service rather than done locally, so the path is
			// checked where the service runs.
			string pathExistsReply = ConfigClass.client.requestReplyMessage("CheckPathExist", SettingsWindowListener.Instance.txtSavePath).ToString();
			bool pathExists = bool.Parse(pathExistsReply);
			if (!pathExists)
			{
				MessageBox.Show("Current save path does not exist please choose another.");
				WindowsHelper.SetupPageNo = 6;
				return;
			}
			// One of the two download modes must be selected, and the chosen one is copied into
			// UserSettings as a matching pair of flags.
			if (!SettingsWindowListener.Instance.rdDownloadAuto && !SettingsWindowListener.Instance.rdDownloadManual)
			{
				MessageBox.Show("Please select scheduling option.");
				WindowsHelper.SetupPageNo = 6;
				return;
			}
			if (!SettingsWindowListener.Instance.rdDownloadAuto)
			{
				UserSettings.downloadAuto = false;
				UserSettings.downloadManual = true;
			}
			else
			{
				UserSettings.downloadAuto = true;
				UserSettings.downloadManual = false;
			}
			// A negative schedule index means no interval is selected, which is only rejected when
			// automatic download is on.
			if (SettingsWindowListener.Instance.rdDownloadAuto && SettingsWindowListener.Instance.cbSchedules < 0)
			{
				MessageBox.Show("Please select download interval.");
				WindowsHelper.SetupPageNo = 6;
				return;
			}
			// All checks passed, so the page for index 7 is shown.
			changePage(WindowsHelper.SetupPageNo);
		}

		/// <summary>
		/// Looks for a registered service by exact, case-sensitive service name.
		/// </summary>
		private bool checkIfServiceExist()
		{
			ServiceController[] services = ServiceController.GetServices();
			ServiceController serviceController = services.FirstOrDefault(delegate(ServiceController s)
			{
				return s.ServiceName == "EllaTro EDI Service";
			});
			return serviceController != null;
		}

		/// <summary>
		/// Shows the current page, resolves the service executable path as cancelService does, and
		/// installs and starts it only if the file exists; a missing file is reported with its full
		/// path.
		/// </summary>
		private bool installService()
		{
			string serviceName = "EllaTro EDI Service";
			changePage(WindowsHelper.SetupPageNo);
			string path = Assembly.GetExecutingAssembly().Location;
			string serviceExeName = "qualavex.agent.net.service.exe";
			DirectoryInfo directoryInfo = new DirectoryInfo(path);
			if (Debugger.IsAttached)
			{
				directoryInfo = directoryInfo.Parent.Parent.Parent.Parent;
				path = directoryInfo.FullName + "\\agent.net.service\\bin\\debug\\" + serviceExeName;
				if (File.Exists(path))
				{
					return startService(path, serviceName);
				}
				MessageBox.Show("Debug File does not exist: " + path);
				return false;
			}
			directoryInfo = directoryInfo.Parent.Parent;
			path = directoryInfo.FullName + "\\agent.net.service\\" + serviceExeName;
			if (File.Exists(path))
			{
				return startService(path, serviceName);
			}
			MessageBox.Show("Service does not exist: " + path);
			return false;
		}

		/// <summary>
		/// Returns true only when the service is registered after the install run and reports
		/// Running or StartPending after the start; any exception is logged and returns false.
		/// </summary>
		private bool startService(string path, string serviceName)
		{
			try
			{
				Process process = new Process();
				process.StartInfo.FileName = path;
				// The install runs elevated and must finish before the registration check.
				process.StartInfo.Arguments = "-install";
				process.StartInfo.UseShellExecute = true;
				process.StartInfo.Verb = "runas";
				process.EnableRaisingEvents = true;
				process.Start();
				process.WaitForExit();
				process.Dispose();
				// The 1.5-second pause before starting gives the newly registered service time to
				// settle.
				if (checkIfServiceExist())
				{
					Thread.Sleep(1500);
					ServiceController serviceController = new ServiceController(serviceName);
					process = new Process();
					// sc.exe start is also run elevated and hidden, and the status is read only
					// after it exits.
					process.StartInfo.FileName = "sc.exe";
					process.StartInfo.Arguments = "start \"" + serviceName + "\"";
					process.StartInfo.UseShellExecute = true;
					process.StartInfo.Verb = "runas";
					process.StartInfo.CreateNoWindow = true;
					process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					process.EnableRaisingEvents = true;
					process.Start();
					process.WaitForExit();
					process.Dispose();
					if (serviceController.Status == ServiceControllerStatus.Running || serviceController.Status == ServiceControllerStatus.StartPending)
					{
						return true;
					}
					return false;
				}
				MessageBox.Show("Failed to install service");
				return false;
			}
			catch (Exception ex)
			{
				// Install and start failures are logged but not shown to the user; the caller
				// shows the cross mark.
				EventLoggingClass.LogMsg("Unable to install or start the service: " + ex.Message, "E");
				return false;
			}
		}

		/// <summary>
		/// Connects to a server chosen from the found-servers list; on success it either moves to
		/// site configuration or opens a login window when that server already has a configuration.
		/// </summary>
		private void remoteConnection()
		{
			Mouse.OverrideCursor = Cursors.Wait;
			// The selection comes from the setup pages view model; null means nothing was picked,
			// and the index goes back to 2.
			string IPAddress = (Application.Current.Resources["Locator"] as ViewModelLocator).setupPagesViewModel.lbFoundServers_Selected;
			if (IPAddress == null)
			{
				MessageBox.Show("Please select available servers");
				WindowsHelper.SetupPageNo = 2;
			}
			else
			{
				SettingsWizardListener.Instance.ReceiveConnectResults("Connecting please wait ...");
				IPAddress = IPAddress.Substring(0, IPAddress.LastIndexOf('(') - 1);
				// The 1000 is the task's state argument, which the delegate ignores; Start
				// followed by Wait blocks the UI thread until connectServer returns.
				Task<bool> task = new Task<bool>(delegate(object n)
				{
					return Server.connectServer(IPAddress);
				}, 1000);
				task.Start();
				task.Wait();
				if (task.Result)
				{
					try
					{
						ConfigClass.hasConfig = bool.Parse(ConfigClass.client.requestReplyMessage("HasConfig", null).ToString());
					}
					catch
					{
						// Any failure reading the HasConfig reply is treated as no configuration.
						ConfigClass.hasConfig = false;
					}
					// With no configuration the wizard jumps straight to site configuration (index
					// 5) and preselects automatic downloads.
					if (!ConfigClass.hasConfig)
					{
						SettingsWizardListener.Instance.ReceiveStep3Tick("visible");
						SettingsWizardListener.Instance.ReceiveNextButtonState(true);
						SettingsWizardListener.Instance.ReceiveNextButtonText("Next");
						SettingsWindowListener.Instance.RadioDownloadAuto(true);
						WindowsHelper.SetupPageNo = 5;
						changePage(WindowsHelper.SetupPageNo);
					}
					else
					{
						// With an existing configuration the login window is opened, owned by the
						// wizard, and the index is left unchanged.
						SettingsLogin settingsLogin = new SettingsLogin();
						settingsLogin.Owner = WindowsHelper.SettingsWizardMain;
						settingsLogin.Show();
					}
				}
				else
				{
					// On failure the index goes back to 2 and the message is also shown in the
					// wizard's connection result text.
					MessageBox.Show("Unable to connect to the specified server: " + IPAddress);
					WindowsHelper.SetupPageNo = 2;
					SettingsWizardListener.Instance.ReceiveConnectResults("Unable to connect to the specified server: " + IPAddress);
				}
			}
			Mouse.OverrideCursor = Cursors.Arrow;
		}

		/// <summary>
		/// Installs and starts the local service, then connects to it on the loopback address; each
		/// stage shows a tick or cross.
		/// </summary>
		private void localConnection()
		{
			Mouse.OverrideCursor = Cursors.Wait;
			Thread.Sleep(1000);
			bool serviceInstalled = installService();
			if (serviceInstalled)
			{
				SettingsWizardListener.Instance.ReceiveStep1Tick("visible");
				Thread.Sleep(1500);
				SettingsWizardListener.Instance.ReceiveConnectResults("Connecting ...");
				// The loopback address is stored in ConfigClass.serverIP, which page4Finish later
				// writes to the app configuration as the server host.
				ConfigClass.serverIP = "127.0.0.1";
				Task<bool> task = new Task<bool>(delegate(object n)
				{
					return Server.connectServer(ConfigClass.serverIP);
				}, 1000);
				task.Start();
				task.Wait();
				if (task.Result)
				{
					SettingsWizardListener.Instance.ReceiveStep2Tick("visible");
					Thread.Sleep(1000);
					ConfigClass.hasConfig = bool.Parse(ConfigClass.client.requestReplyMessage("HasConfig", null).ToString());
					// Unlike remoteConnection, a HasConfig reply that cannot be parsed is not
					// caught here.
					if (!ConfigClass.hasConfig)
					{
						SettingsWizardListener.Instance.ReceiveStep3Tick("visible");
						SettingsWizardListener.Instance.ReceiveNextButtonState(true);
						SettingsWizardListener.Instance.ReceiveNextButtonText("Next");
						// Index 4 is already on screen, so Next moves to 5 and shows site
						// configuration.
						WindowsHelper.SetupPageNo = 4;
					}
					else
					{
						SettingsWizardListener.Instance.ReceiveStep3Tick("visible");
						SettingsWizardListener.Instance.ReceiveNextButtonText("Finish");
						SettingsWizardListener.Instance.ReceiveNextButtonState(true);
						SettingsWizardListener.Instance.ReceiveConnectResults("");
						// An existing configuration shows the existing-config page (index 3) with
						// Finish, so the next Next reaches index 4 and runs page4Finish.
						WindowsHelper.SetupPageNo = 3;
						Mouse.OverrideCursor = Cursors.Arrow;
						changePage(WindowsHelper.SetupPageNo);
					}
				}
				else
				{
					// Connection failure disables Next and sets the index to 3 while the install
					// page stays on screen, leaving Back as the way on.
					SettingsWizardListener.Instance.ReceiveStep2Cross("visible");
					MessageBox.Show("Unable to connect to the specified server: " + ConfigClass.serverIP + " - Service will be uninstalled");
					SettingsWizardListener.Instance.ReceiveNextButtonState(false);
					WindowsHelper.SetupPageNo = 3;
				}
			}
			else
			{
				SettingsWizardListener.Instance.ReceiveStep1Cross("visible");
				SettingsWizardListener.Instance.ReceiveConnectResults("Unable to install service.");
				SettingsWizardListener.Instance.ReceiveNextButtonState(false);
				WindowsHelper.SetupPageNo = 3;
			}
			Mouse.OverrideCursor = Cursors.Arrow;
		}
	}
}
