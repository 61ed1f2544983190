using System;
using System.Windows;
using GalaSoft.MvvmLight;

namespace qualavex.agent.net.messaging
{
    /// <summary>
    /// View state that the windows bind to: each listener is a single instance whose properties
    /// notify their changes.
    /// </summary>
    public abstract class Listener : ObservableObject
    {
        /// <summary>
        /// "visible", "Hidden", "collapsed" and so on, in any case.
        /// </summary>
        protected static Visibility toVisibility(string state)
        {
            return (Visibility)Enum.Parse(typeof(Visibility), state, true);
        }

        /// <summary>
        /// Collections bound to the windows change on the UI thread only.
        /// </summary>
        protected static void onUiThread(Action action)
        {
            if (Application.Current == null || Application.Current.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(action);
            }
        }
    }
}
