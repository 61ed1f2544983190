// Stand-in for the Hardcodet.NotifyIcon.Wpf library, which no registry serves: a WPF tray icon with only the
// members the client uses. Windows Forms' NotifyIcon does the work: it shows the icon and tooltip, opens the
// element's WPF context menu on a right click and shows the balloons.
using System;
using System.Windows;
using System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info,
        Warning,
        Error
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private readonly NotifyIcon notifyIcon = new NotifyIcon();

        public TaskbarIcon()
        {
            notifyIcon.MouseClick += (sender, e) =>
            {
                if (e.Button == MouseButtons.Right && ContextMenu != null)
                {
                    ContextMenu.IsOpen = true;
                }
            };
        }

        public System.Drawing.Icon Icon
        {
            get { return notifyIcon.Icon; }
            set
            {
                notifyIcon.Icon = value;
                notifyIcon.Visible = value != null;
            }
        }

        /// <summary>
        /// Windows shows at most 63 characters of a tray tooltip.
        /// </summary>
        public string ToolTipText
        {
            get { return notifyIcon.Text; }
            set { notifyIcon.Text = value != null && value.Length > 63 ? value.Substring(0, 63) : value; }
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ToolTipIcon icon = symbol == BalloonIcon.Info ? ToolTipIcon.Info
                : symbol == BalloonIcon.Warning ? ToolTipIcon.Warning
                : ToolTipIcon.Error;
            notifyIcon.ShowBalloonTip(5000, title, message, icon);
        }

        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }
    }
}
