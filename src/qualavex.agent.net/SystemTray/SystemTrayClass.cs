/*
 * Runs a hidden WinForms form whose only visible part is a tray icon with one menu item, Exit,
 * which shuts down the WPF application.
 */
using qualavex.agent.net.Properties;
using System.Windows.Forms;

namespace qualavex.agent.net.SystemTray
{
    public class SystemTrayClass : Form
    {
        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;
        public SystemTrayClass()
        {
            trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add("Exit", OnExit);
            trayIcon = new NotifyIcon
            {
                Text = "Contoso Diagnostics Results Delivery",
                Icon = new System.Drawing.Icon(Resources.qualavex_icon, 40, 40),
                ContextMenu = trayMenu,
                Visible = true
            };
        }

        private void OnExit(object sender, System.EventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        protected override void OnLoad(System.EventArgs e)
        {
            // Hiding the form and its taskbar entry on load leaves only the tray icon showing.
            Visible = false;
            ShowInTaskbar = false; 
            base.OnLoad(e);
        }
        protected override void Dispose(bool disposing)
        {
            // Disposing the NotifyIcon removes it from the tray.
            if (disposing) { trayIcon.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
