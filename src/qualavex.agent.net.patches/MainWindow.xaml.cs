using System.Windows;

namespace qualavex.agent.net.patches
{
    /// <summary>
    /// The patcher's window: its messages, the download's progress and the Check and Update buttons.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
