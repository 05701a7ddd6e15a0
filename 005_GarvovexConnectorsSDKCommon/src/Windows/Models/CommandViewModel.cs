/*
 * Wraps a delegate as a bindable WPF command with a fixed id, display name and description, plus
 * observable visibility and enabled flags. The command's CanExecute reads IsEnabled. Each change
 * to IsEnabled raises a property change and also asks the command to re-query CanExecute.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    public class CommandViewModel : ViewModelBase
    {
        // Fields...
        private bool isVisible;

        private bool isEnabled;

        public CommandViewModel(string id, string displayName, string description, Action<CommandViewModel> executeCommandDelegate, bool isEnabled = true, bool isVisible = true)
        {
            Id = id;
            DisplayName = displayName;
            Description = description;
            // The command parameter is ignored: execution always passes this view model to the
            // delegate, and CanExecute reads IsEnabled when queried rather than the constructor
            // argument.
            Execute = new DynamicCommand(x => executeCommandDelegate(this), x => IsEnabled);
            this.isEnabled = isEnabled;
            this.isVisible = isVisible;
        }

        public string Id { get; private set; }

        public string DisplayName { get; private set; }

        public string Description { get; private set; }

        public bool IsVisible
        {
            get
            {
                return isVisible;
            }

            set
            {
                if (isVisible != value) 
                { 
                    isVisible = value;
                    this.OnPropertyChanged("IsVisible");                
                }
            }
        }

        public bool IsEnabled
        { 
            get
            {
                return isEnabled;
            }

            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;

                    this.OnPropertyChanged("IsEnabled");

                    // Uses the application's dispatcher when a WPF Application exists, otherwise
                    // the current thread's. The CanExecuteChanged raise is queued with
                    // BeginInvoke, so bound controls re-query after this setter has returned.
                    var d = Dispatcher.CurrentDispatcher;
                    if (Application.Current != null) { d = Application.Current.Dispatcher; }

                    var dc = this.Execute as DynamicCommand;
                    if (d != null) { d.BeginInvoke(new Action(() => dc.RaiseCanExecuteChanged()), DispatcherPriority.Normal); }
                    else { dc.RaiseCanExecuteChanged(); }
                }
            }
        }

        public ICommand Execute { get; private set; }
    }
}
