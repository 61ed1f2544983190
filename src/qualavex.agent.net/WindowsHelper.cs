/*
 * Holds application-wide window, control and setup-page references in static members, so any part
 * of the program can reach the same instances. Most entries are plain get/set slots that stay null
 * until some caller assigns them. The connection window, its control and the setup-page list are
 * instead created on first read. Because everything is static and shared, assigning a property
 * replaces the instance for every later reader.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using qualavex.agent.net.Views;
using qualavex.agent.net.controls;
using System.Collections.Generic;

namespace qualavex.agent.net
{
    public static class WindowsHelper
    {
        /// <summary>
        /// Stays null until loadingSplash is assigned; no code here creates it.
        /// </summary>
        private static Window _LoadingSplash = null;
        public static int SetupPageNo { get; set; }
        public static StatusWindow winNorm { get; set; }
        public static StatusWindow_Win8 win8 { get; set; }
        public static ViewPatientResults vprNorm { get; set; }
        public static ViewPatientResults_Win8 vprWin8 { get; set; }
        public static qualavex.agent.net.Views.Help helpWin { get; set; }
        /// <summary>
        /// Backing field for ResultPreviewWindow; this class never creates an instance for it.
        /// </summary>
        private static Window _ResultPreviewWindow = null;

        public static Window ResultPreviewWindow
        {
            get { return WindowsHelper._ResultPreviewWindow; }
            set { WindowsHelper._ResultPreviewWindow = value; }
        }
        private static List<UserControl> _setupPages = null;


        /// <summary>
        /// Never returns null: a missing list, including one cleared by assigning null, is replaced
        /// by a new empty list on the next read.
        /// </summary>
        public static List<UserControl> SetupPages
        {
            get
            {
                if (_setupPages == null)
                {
                    _setupPages = new List<UserControl>();
                }

                return WindowsHelper._setupPages;
            }
            set { WindowsHelper._setupPages = value; }
        }

        /// <summary>
        /// These backing fields are private; callers reach them only through the properties below.
        /// </summary>
        static Window _StatusWindow = null;
        static Window _ConnectionWindow = null;
        static Window _SettingsWindow = null;
        static Window _BrowserWindow = null;
        static Window _LogDetailsWindow = null;
        static Window _LogWindow = null;
        static Window _SettingsWizardWindow = null;
        static Window _ViewResultsWindow = null;
        public static Window ViewResultsWindow
        {
            get {return WindowsHelper._ViewResultsWindow;}
            set { WindowsHelper._ViewResultsWindow = value; }
        }
        public static Window LogWindow
        {
            get { return WindowsHelper._LogWindow; }
            set { WindowsHelper._LogWindow = value; }
        }
        /// <summary>
        /// Backing field for connectionWindowControl, filled lazily on first read.
        /// </summary>
        static UserControl _ConnectionWindowControl = null;

        public static Window SettingsWizardMain
        {
            get { return WindowsHelper._SettingsWizardWindow; }
            set { WindowsHelper._SettingsWizardWindow = value; }
        }

        public static Window LogDetailsWindow
        {
            get { return WindowsHelper._LogDetailsWindow; }
            set { WindowsHelper._LogDetailsWindow = value; }
        }

        public static Window BrowserWindow
        {
            get { return WindowsHelper._BrowserWindow; }
            set { WindowsHelper._BrowserWindow = value; }
        }
        public static Window loadingSplash
        {
            get
            {
                return WindowsHelper._LoadingSplash;
            }
            set
            {
                WindowsHelper._LoadingSplash = value;
            }
        }



        /// <summary>
        /// Plain slot that returns whatever was last assigned, or null.
        /// </summary>
        public static Window statusWindow
        {
            get
            {
                return WindowsHelper._StatusWindow;
            }
            set
            {
                WindowsHelper._StatusWindow = value;
            }
        }


        /// <summary>
        /// Creates a ConnectionWindow on the first read and returns that same instance afterwards;
        /// assigning null makes the next read build a fresh one.
        /// </summary>
        public static Window connectionWindow
        {
            get {
                if (_ConnectionWindow == null)
                {
                    _ConnectionWindow = new ConnectionWindow();
                }
                return WindowsHelper._ConnectionWindow; }
            set { WindowsHelper._ConnectionWindow = value; }
        }

        /// <summary>
        /// Built lazily like connectionWindow but held separately, so the control and the window
        /// are distinct instances.
        /// </summary>
        public static UserControl connectionWindowControl
        {
            get {
                if (WindowsHelper._ConnectionWindowControl == null)
                {
                    WindowsHelper._ConnectionWindowControl = new ConnectionWindowControl();
                }
                return WindowsHelper._ConnectionWindowControl; }
            set { WindowsHelper._ConnectionWindowControl = value; }
        }



        /// <summary>
        /// Unlike the connection members, nothing here creates a settings window; reads return null
        /// until a caller assigns one.
        /// </summary>
        public static Window settingsWindow
        {
            get
            {
                return WindowsHelper._SettingsWindow;
            }
            set
            {
                WindowsHelper._SettingsWindow = value;
            }
        }
    }
}
