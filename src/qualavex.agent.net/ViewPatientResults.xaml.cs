using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using qualavex.agent.net.controls;
using qualavex.agent.net.messaging;
using qualavex.agent.net.results;

namespace qualavex.agent.net
{
    /// <summary>
    /// The results viewer. It is created once at start, so closing only hides it. The glue here
    /// (inbox choice, reading a row, dragging a row to the OutlookBar) serves ViewPatientResults_Win8 too.
    /// </summary>
    public partial class ViewPatientResults : Window
    {
        public ViewPatientResults()
        {
            InitializeComponent();
            outlookBar.inboxList.SelectionChanged += inboxList_SelectionChanged;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            hideWindow(this, outlookBar, e);
        }

        private void listResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            readSelected(listResults);
        }

        private void listResults_MouseMove(object sender, MouseEventArgs e)
        {
            dragRow(listResults, e);
        }

        /// <summary>
        /// Hidden with no inbox list chosen, so that choosing one when shown again loads it afresh.
        /// </summary>
        internal static void hideWindow(Window window, OutlookBar_nonmetro bar, CancelEventArgs e)
        {
            e.Cancel = true;
            window.Hide();
            bar.inboxList.SelectedIndex = -1;
        }

        /// <summary>
        /// 0 Messages, 1 Results, 2 Deleted: the first page of that list.
        /// </summary>
        internal static void inboxList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (((ListBox)sender).SelectedIndex)
            {
                case 0:
                    ViewResultListener.Instance.GetPageCount("Message", true);
                    ViewResultListener.Instance.GetListOfMessages(1);
                    break;
                case 1:
                    ViewResultListener.Instance.GetPageCount("Result", true);
                    ViewResultListener.Instance.GetListOfPatients(1);
                    break;
                case 2:
                    ViewResultListener.Instance.GetPageCount("Deleted", true);
                    ViewResultListener.Instance.GetListOfDeleted(1);
                    break;
            }
        }

        /// <summary>
        /// Shows the text of the row chosen; the list is refreshed so its read flag shows.
        /// </summary>
        internal static void readSelected(ListView list)
        {
            Patient row = list.SelectedItem as Patient;
            if (row == null)
            {
                return;
            }
            bool unread = row.IsRead != "1";
            ViewResultListener.Instance.ReadResult(row);
            if (unread)
            {
                list.Items.Refresh();
            }
        }

        /// <summary>
        /// A row dragged with the left button goes to the OutlookBar's drop targets as a Patient.
        /// </summary>
        internal static void dragRow(ListView list, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            ListViewItem item = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListViewItem;
            Patient patient = item == null ? null : item.DataContext as Patient;
            if (patient != null)
            {
                DragDrop.DoDragDrop(item, patient, DragDropEffects.Move);
            }
        }
    }
}
