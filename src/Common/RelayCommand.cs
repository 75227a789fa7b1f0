/*
 * Wraps delegates as WPF ICommand objects so view models can bind buttons and menu items to
 * methods. Both forms always report that they can run, and their CanExecuteChanged handlers are
 * passed to CommandManager.RequerySuggested, so WPF decides when bound controls ask again.
 */
using System;
using System.Windows.Input;

namespace WindowsFirewallControl.Common
{
    /// <summary>
    /// A command that runs the given action.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action m_Execute;

        public RelayCommand(Action execute)
        {
            // A null action is refused here, so Execute never has to check for it.
            m_Execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => m_Execute();
    }

    /// <summary>
    /// A command that runs the given action with the command parameter.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> m_Execute;

        public RelayCommand(Action<T> execute)
        {
            m_Execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// The parameter is cast to T as it was bound, so a parameter of another type makes the
        /// cast throw.
        /// </summary>
        public void Execute(object parameter) => m_Execute((T)parameter);
    }
}
