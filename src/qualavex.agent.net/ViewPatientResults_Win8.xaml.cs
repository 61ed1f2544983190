/*
 * Metro results window that routes closing, row reading, row dragging and inbox choice to the
 * static helpers of ViewPatientResults, so both viewers behave alike.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;

namespace qualavex.agent.net
{
    /// <summary>
    /// The Metro results viewer; it behaves as ViewPatientResults and uses its glue.
    /// </summary>
    public partial class ViewPatientResults_Win8 : MetroWindow
    {
        public ViewPatientResults_Win8()
        {
            InitializeComponent();
            // Choosing an inbox entry requests that list's page count and then its first page.
            outlookBar.inboxList.SelectionChanged += ViewPatientResults.inboxList_SelectionChanged;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancels the close and hides instead, clearing the inbox choice so that choosing it
            // again reloads.
            ViewPatientResults.hideWindow(this, outlookBar, e);
        }

        private void listResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ViewPatientResults.readSelected(listResults);
        }

        private void listResults_MouseMove(object sender, MouseEventArgs e)
        {
            ViewPatientResults.dragRow(listResults, e);
        }
    }
}
