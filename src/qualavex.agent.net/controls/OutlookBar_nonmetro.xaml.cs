namespace qualavex.agent.net.controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Drawing.Printing;
    using System.Globalization;
    using System.Windows.Threading;

    using qualavex.agent.net.config;
    using qualavex.agent.net.messaging;
    using qualavex.agent.net.results;

    /// <summary>
    /// Interaction logic for OutlookBar_nonmetro.xaml
    /// </summary>
    public partial class OutlookBar_nonmetro : UserControl
    {
        public OutlookBar_nonmetro()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// MessageID 0 marks a dragged row as a result; any other value marks it as a message. The
        /// open view is reloaded at its current page.
        /// </summary>
        private void Deleted_Drop(object sender, DragEventArgs e)
        {
            Patient result = (Patient)e.Data.GetData(typeof(Patient));
            
            if (result.MessageID == 0)
            {
                ConfigClass.client.sendMessage("MarkResultAsDeleted", result.ResultID);

                // The cached list is cleared before the page count and the reload.
                ViewResultListener.Instance.ListOfPatientResults = null;
                ViewResultListener.Instance.GetPageCount("Result", false);
                switch (ViewResultListener.Instance.MessageType)
                {
                    case "Results":
                        ViewResultListener.Instance.GetListOfPatients(ViewResultListener.Instance.pageNumber);
                        // In this control, inbox index 0 is Messages, 1 is Results and 2 is
                        // Deleted.
                        this.inboxList.SelectedIndex = 1;
                        break;
                    case "Deleted":
                        ViewResultListener.Instance.GetListOfDeleted(ViewResultListener.Instance.pageNumber);
                        this.inboxList.SelectedIndex = 2;
                        break;
                    // A search view keeps its list selection as it is.
                    case "Search":
                        ViewResultListener.Instance.GetListOfSearch(ViewResultListener.Instance.pageNumber);
                        break;
                }
            }
            else
            {
                ConfigClass.client.sendMessage("MarkMessageAsDeleted", result.MessageID);

                ViewResultListener.Instance.ListOfPatientResults = null;
                ViewResultListener.Instance.GetPageCount("Message", false);
                switch (ViewResultListener.Instance.MessageType)
                {
                    case "Messages":
                        ViewResultListener.Instance.GetListOfMessages(ViewResultListener.Instance.pageNumber);
                        this.inboxList.SelectedIndex = 0;
                        break;
                    case "Deleted":
                        ViewResultListener.Instance.GetListOfDeleted(ViewResultListener.Instance.pageNumber);
                        this.inboxList.SelectedIndex = 2;
                        break;
                    case "Search":
                        ViewResultListener.Instance.GetListOfSearch(ViewResultListener.Instance.pageNumber);
                        break;
                }
            }
            // Counts are refreshed after every drop.
            updateCounts();
        }

        public void updateCounts()
        {
            // These are three separate requests. The unread counts get a " unread" suffix; the
            // deleted count is a bare number.
            ViewResultListener.Instance.ReceiveMessageUnreadCount(ConfigClass.client.requestReplyMessage("GetMessageCount", "GetMessageUnreadCount").ToString() + " unread");
            ViewResultListener.Instance.ReceiveResultUnreadCount(ConfigClass.client.requestReplyMessage("GetMessageCount", "GetResultUnreadCount").ToString() + " unread");
            ViewResultListener.Instance.ReceiveDeletedCount(ConfigClass.client.requestReplyMessage("GetMessageCount", "GetDeletedCount").ToString());
        }

        /// <summary>
        /// Only results (MessageID 0) can be restored here. A message gets a warning, and its
        /// counts are still refreshed.
        /// </summary>
        private void lblResults_Drop(object sender, DragEventArgs e)
        {
            Patient result = (Patient)e.Data.GetData(typeof(Patient));

            if (result.MessageID == 0)
            {
                ConfigClass.client.sendMessage("MarkResultAsUnDeleted", result.ResultID);

                ViewResultListener.Instance.ListOfPatientResults = null;
                ViewResultListener.Instance.GetPageCount("Result", true);
                switch (ViewResultListener.Instance.MessageType)
                {
                    case "Results":
                        ViewResultListener.Instance.GetListOfPatients(ViewResultListener.Instance.pageNumber);
                        this.inboxList.SelectedIndex = 1;
                        break;
                    case "Deleted":
                        ViewResultListener.Instance.GetListOfDeleted(ViewResultListener.Instance.pageNumber);
                        this.inboxList.SelectedIndex = 2;
                        break;
                    case "Search":
                        ViewResultListener.Instance.GetListOfSearch(ViewResultListener.Instance.pageNumber);
                        break;
                }
            }
            else
            {
                MessageBox.Show("Only result files can be moved here.", Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            updateCounts();
        }

        /// <summary>
        /// Any MessageID that is not positive, zero included, is refused with a warning.
        /// </summary>
        private void Messages_Drop(object sender, DragEventArgs e)
        {
            Patient result = (Patient)e.Data.GetData(typeof(Patient));

            if (result.MessageID > 0)
            {
                ConfigClass.client.sendMessage("MarkMessageAsUnDeleted", result.MessageID);

                ViewResultListener.Instance.ListOfPatientResults = null;
                ViewResultListener.Instance.GetPageCount("Message", true);
                switch (ViewResultListener.Instance.MessageType)
                {
                    case "Messages":
                        ViewResultListener.Instance.GetListOfMessages(ViewResultListener.Instance.pageNumber);
                        this.inboxList.SelectedIndex = 0;
                        break;
                    case "Deleted":
                        ViewResultListener.Instance.GetListOfDeleted(ViewResultListener.Instance.pageNumber);
                        this.inboxList.SelectedIndex = 2;
                        break;
                    case "Search":
                        ViewResultListener.Instance.GetListOfSearch(ViewResultListener.Instance.pageNumber);
                        break;
                }
            }
            else
            {
                MessageBox.Show("Only message files can be moved here.", Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            } 
            updateCounts();
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // At least one field must be non-blank once it is trimmed.
            if (this.txtFirstName.Text.Trim() == "" && this.txtLastName.Text.Trim() == "" && this.txtDob.Text.Trim() == "" && this.txtDesc.Text.Trim() == "")
            {
                MessageBox.Show("Required fields are empty", "Patient Results Alert", MessageBoxButton.OK, MessageBoxImage.Information);                
                return;
            }

            if (this.txtDob.Text != "")
            {
                try
                {
                    // en-AU reads day first, so "03/04/1990" is 3 April. The parse only checks the
                    // text; the raw text is what gets stored.
                    DateTime.Parse(this.txtDob.Text, new CultureInfo("en-AU"));
                }
                catch
                {
                    MessageBox.Show("Date of Birth is incorrect. Must be in the form of \"dd/mm/yyyy\".", "Patient Results Alert", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // The untrimmed text is stored as the search terms.
            ViewResultListener.Instance.searchfirstName = this.txtFirstName.Text;
            ViewResultListener.Instance.searchlastName = this.txtLastName.Text;
            ViewResultListener.Instance.searchDob = this.txtDob.Text;
            ViewResultListener.Instance.searchDesc = this.txtDesc.Text;

            ViewResultListener.Instance.ListOfPatientResults = null;
            ViewResultListener.Instance.listOfPatientResults = null;

            // MessageType must be "Search" before the fetch, because later drops switch on it to
            // decide which list to reload. A new search always starts at page 1.
            ViewResultListener.Instance.MessageType = "Search";
            ViewResultListener.Instance.GetSearchPageCount(true);
            ViewResultListener.Instance.GetListOfSearch(1);
        }

        /// <summary>
        /// Enter in a search box runs the search. The null args are harmless because
        /// btnSearch_Click does not read them.
        /// </summary>
        private void txtSearch_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }
            else
            {
                // Marking the key handled stops Enter from going any further.
                e.Handled = true;
                this.btnSearch_Click(sender, null);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows a blue status message for 5 seconds on whichever results window matches App.Metro.
        /// Each call starts its own timer. An earlier call can therefore hide a later message
        /// early: with calls at 0 s and 3 s, the label hides at 5 s, only 2 s after the second
        /// call.
        /// </summary>
        private void setResultStatusLabel(string content)
        {
            if (App.Metro)
            {
                WindowsHelper.vprWin8.lblResult.Content = content;
                WindowsHelper.vprWin8.lblResult.Foreground = System.Windows.Media.Brushes.Blue;
                WindowsHelper.vprWin8.lblResult.Visibility = Visibility.Visible;

                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = new TimeSpan(0, 0, 5);
                timer.Tick += delegate(object snd, EventArgs ea)
                {
                    // The timer stops itself on its first tick, so it fires once.
                    WindowsHelper.vprWin8.lblResult.Visibility = Visibility.Hidden;
                    ((DispatcherTimer)snd).Stop();
                };
                timer.Start();
            }
            else
            {
                WindowsHelper.vprNorm.lblResult.Content = content;
                WindowsHelper.vprNorm.lblResult.Foreground = System.Windows.Media.Brushes.Blue;
                WindowsHelper.vprNorm.lblResult.Visibility = Visibility.Visible;

                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = new TimeSpan(0, 0, 5);
                timer.Tick += delegate(object snd, EventArgs ea)
                {
                    WindowsHelper.vprNorm.lblResult.Visibility = Visibility.Hidden;
                    ((DispatcherTimer)snd).Stop();
                };
                timer.Start();
            }
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is a boxed bool, so "True" means the control has just become visible.
            // Storage capacity is re-read on every show.
            if (e.NewValue.ToString() == "True")
            {
                ViewResultListener.Instance.GetStorageCapacity();
            }
        }

        private void inboxSearchTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {           
            // Switching to tab 1 clears the inbox selection (-1 means nothing is selected).
            if (this.inboxSearchTabs.SelectedIndex == 1)
            {
                this.inboxList.SelectedIndex = -1;
            }
        }

        private void inboxList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing folder clears the shown result text and patient name.
            ViewResultListener.Instance.ReceiveResultText("");
            ViewResultListener.Instance.ReceiveFullName("");
        }
    }
}
