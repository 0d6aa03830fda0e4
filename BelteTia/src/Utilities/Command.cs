/*
 * Wraps delegates as WPF commands. Command runs a parameterless action, and CommandParam passes
 * the binding parameter to its delegates. Both say they may run when no predicate was given.
 */
using System;
using System.Windows.Input;

namespace BelteTia.Utilities
{
    public class Command : ICommand
    {
        private readonly Action _action;
        private readonly Func<bool> _canExecute;

        public Command(Action action, Func<bool> canExecute = null)
        {
            _action = action;
            _canExecute = canExecute;
        }

        /// <summary>
        /// The command parameter is ignored.
        /// </summary>
        public void Execute(object parameter) =>
            _action();

        public bool CanExecute(object parameter) =>
            _canExecute == null || _canExecute();
        /// <summary>
        /// Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on input and
        /// focus changes, so nothing here raises the event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }

    public class CommandParam : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public CommandParam(Action<object> execute)
                 : this(execute, null)
        {
        }

        public CommandParam(Action<object> execute, Predicate<object> canExecute)
        {

            // Only execute is required. A null canExecute means the command is always enabled.
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }


        public void Execute(object parameter)
        {
            _execute(parameter);
        }

    }
}
