/*
 * Keeps the result preview window reusable by turning every close into a hide.
 */
using System.Windows;
using System.Windows.Controls;

using System.ComponentModel;
using qualavex.agent.net.config;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for ResultPreview_nonWin8.xaml
    /// </summary>
    public partial class ResultPreview_nonWin8 : Window
    {
        public ResultPreview_nonWin8()
        {
            InitializeComponent();
        }

        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps the window object alive, and Hide only removes it from
            // view.
            e.Cancel = true;
            this.Hide();
        }
    }
}
