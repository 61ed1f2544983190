using System.Windows;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for ViewLogDetails.xaml: one log line, created once and shown with
    /// ShowDialog; closing only hides it (ViewLogViewModel.closeWindow / closeWin).
    /// </summary>
    public partial class ViewLogDetails : Window
    {
        public ViewLogDetails()
        {
            InitializeComponent();
        }
    }
}
