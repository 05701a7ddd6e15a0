/*
 * Wraps two delegates as an ICommand: Execute calls the action, and CanExecute calls the
 * predicate, with a null predicate meaning always enabled.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A command that runs the given delegates; the bound controls requery CanExecute when
    /// RaiseCanExecuteChanged is called.
    /// </summary>
    public class DynamicCommand : ICommand
    {
        private readonly Action<object> execute;

        private readonly Func<object, bool> canExecute;

        public DynamicCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            // Handlers run synchronously on the calling thread; with no handlers attached, the
            // null check makes this do nothing.
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
