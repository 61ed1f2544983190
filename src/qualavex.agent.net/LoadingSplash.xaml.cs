using System.Windows;
using System.Windows.Controls;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for LoadingSplash.xaml
    /// </summary>
    public partial class LoadingSplash : Window
    {
        /// <summary>
        /// Borderless and kept off the taskbar, as set in its XAML.
        /// </summary>
        public LoadingSplash()
        {
            InitializeComponent();
        }
    }
}
