/*
 * Code-behind for a MahApps Metro result preview window that hides itself instead of closing, so
 * the same window object can be shown again.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.IO.Packaging;
using Microsoft.Win32;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for ResultPreview.xaml
    /// </summary>
    public partial class ResultPreview : MetroWindow
    {
        public ResultPreview()
        {
            InitializeComponent();


        }

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps the window from being destroyed; hiding it then has the same
            // visible effect as closing.
            e.Cancel = true;
            this.Hide();
        }
    }
}
