using System.Windows;

namespace qualavex.agent.net.WindowsIntefaces
{
    /// <summary>
    /// A window of one of the two window sets (Metro or not), handed out as a plain Window.
    /// </summary>
    public interface IWindowsSwitcher
    {
        Window getWindow();
    }
}
