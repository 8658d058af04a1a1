/*
 * Wraps delegates as a WPF ICommand, so a view can bind buttons to actions without writing a
 * command class per action.
 */
using System;
using System.Windows.Input;

namespace ObveRa.Common
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool> _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate given, the command can always execute.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object? parameter) => _execute(parameter);

        /// <summary>
        /// Forwards subscriptions to CommandManager.RequerySuggested, so WPF re-checks CanExecute
        /// after input and focus events without explicit raising.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
