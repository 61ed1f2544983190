/*
 * Wraps an action and an optional predicate as a WPF ICommand, so a view model can expose its
 * methods to bindings. CommandManager, not the command itself, tells WPF when to re-ask
 * CanExecute.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace qualavex.agent.net.patches.common
{
    public class RelayCommand : ICommand
    {
        #region ' Vars '
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;
        #endregion
        #region ' Constructors '
        public RelayCommand(Action<object> execute)
            : this( execute, null )
        {
        }

        public RelayCommand(Action<object> execute,Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException( "execute" );
            _execute = execute;
            _canExecute = canExecute;
        }
        #endregion

        #region ' ICommand'
        public bool CanExecute(object parameter)
        {
            // With no predicate the command stays enabled whatever the parameter.
            return _canExecute == null ? true : _canExecute( parameter );
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached straight to CommandManager.RequerySuggested, so WPF re-queries
            // CanExecute on its own triggers, such as input or focus changes.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute( parameter );
        }
        #endregion
    }
}
