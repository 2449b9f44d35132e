// Stand-in for the maker's base library (ETS.Base): command that runs a delegate.
using System;
using System.Windows.Input;

namespace ETS.Base.VM
{
    /// <summary>
    /// ICommand that runs an action with the command parameter cast to T; it can always execute.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// Never raised, since CanExecute does not change.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
