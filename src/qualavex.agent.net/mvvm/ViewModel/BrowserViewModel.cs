/*
 * Drives the folder-picker window. Selecting a tree node turns its tooltip into a save path and
 * rebuilds the tree around it. The OK command then asks the connected server whether that path is
 * writable before storing it. Each command reaches the window through WindowsHelper.BrowserWindow
 * and hides it rather than closing it, and _savePath carries the chosen path from selection to OK.
 */
#region

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Hardcodet.Wpf.TaskbarNotification;
using qualavex.agent.net.Common;
using qualavex.agent.net.config;
using qualavex.agent.net.helper;
using qualavex.agent.net.settings;
using System.Windows.Threading;
using qualavex.agent.net.messaging;

#endregion

namespace qualavex.agent.net.mvvm.ViewModel
{
    public class BrowserViewModel : ViewModelBase
    {
        #region Private Fields

        /// <summary>
        /// Path chosen in the tree; while this is an empty string, the SavePath getter falls back
        /// to the stored user setting.
        /// </summary>
        private string _savePath;

        #endregion

        #region Constructor
        
        public BrowserViewModel()
        {
            this.ButtonOKCmd = new RelayCommand(savePathOKButton, () => true);
            this.CancelCmd = new RelayCommand(cancelButton, () => true);
            this.SelectedItem = new RelayCommand<RoutedPropertyChangedEventArgs<object>>(p => getSelectedItem(p), p => true);
            this.WindowClosing = new RelayCommand<CancelEventArgs>(s => windowClose(s), s => true);
        }

        #endregion

        #region ICommands

        public ICommand ButtonOKCmd { get; private set; }

        public ICommand CancelCmd { get; private set; }

        public ICommand SelectedItem { get; private set; }

        public ICommand WindowClosing { get; private set; }

        #endregion

        #region Commands

        /// <summary>
        /// Cancels the close, so the window instance survives and can be shown again; it is only
        /// hidden.
        /// </summary>
        private void windowClose(CancelEventArgs e)
        {
            e.Cancel = true;
            WindowsHelper.BrowserWindow.Hide();
        }

        private void getSelectedItem(RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                TreeViewItem twItem = (TreeViewItem)e.NewValue;

                if (twItem == null)
                {
                    return;
                }

                // The node's tooltip carries its full path, and a trailing backslash is added, so
                // C:\Users becomes C:\Users\.
                this.SavePath = twItem.ToolTip.ToString();

                if (this.SavePath.Substring(this.SavePath.Length - 1, 1) != "\\")
                {
                    this.SavePath += "\\";
                }

                if (this.SavePath == "" || this.SavePath == null)
                {
                    this.SavePath = "C:\\";
                }

                // The tree is rebuilt from the new path, then the control is cleared and refilled
                // with the fresh ListOfTrees so it shows the rebuilt tree.
                ConfigClass.browserClass.SetTreeViewItems(this.SavePath);

                //reload the treeview
                Browser browser = (Browser)WindowsHelper.BrowserWindow;
                browser.tvBrowser.Items.Clear();
                browser.tvBrowser.Items.Add(ConfigClass.browserClass.ListOfTrees);
                browser.tvBrowser.UpdateLayout();

            }
            catch
            {
                // don't really care.
            }
        }

        private string SavePath
        {
            get
            {
                // Only an empty string triggers the fallback, which also caches the setting in the
                // field; a null field is returned as null.
                if (this._savePath == "")
                {
                    this._savePath = UserSettings.txtSavePath;
                    return this._savePath;
                }
                else
                {
                    return this._savePath;
                }
            }
            set
            {
                this._savePath = value;
            }
        }

        private void cancelButton()
        {
            Browser win = (Browser)WindowsHelper.BrowserWindow;

            win.Hide();
        }

        private void savePathOKButton()
        {
            Browser win = (Browser)WindowsHelper.BrowserWindow;

            bool result = false;

            // With no path chosen, the window just hides without contacting the server.
            if (this.SavePath == null)
            {
                win.Hide();
                return;
            }
            else
            {
                // The server answers the SavePathOK request, and its reply text must parse as true
                // or false, otherwise Boolean.Parse throws.
                result = Boolean.Parse(ConfigClass.client.requestReplyMessage("SavePathOK", this.SavePath).ToString());
            }

            if (result == true)
            {
                // An accepted path is saved to the user settings and passed to the settings window
                // listener before the window hides.
                UserSettings.txtSavePath = this.SavePath;

                SettingsWindowListener.Instance.SavePath(SavePath);

                win.Hide();
            }
            else
            {
                win.lblError.Content = "No write access to this directory";
                win.lblError.Visibility = System.Windows.Visibility.Visible;

                // run a timer to collapse the error label again
                DispatcherTimer dt = new DispatcherTimer();
                dt.Interval = new TimeSpan(0, 0, 5);
                // The timer fires once: after five seconds its handler collapses the label and
                // stops the timer itself.
                dt.Tick += (snd, ea) =>
                {
                    win.lblError.Visibility = System.Windows.Visibility.Collapsed;
                    ((DispatcherTimer)snd).Stop();
                };
                dt.Start();
            }
        }

        #endregion
    }
}
