using System.Windows;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for ViewLog.xaml (the non-Metro log viewer).
    /// </summary>
    public partial class ViewLog : Window
    {
        public ViewLog()
        {
            InitializeComponent();
        }
    }
}
