/*
 * WPF window that binds to the view model passed in, also exposes it as ISelectDialogViewModel,
 * and takes its title from localized resources.
 */
using System.Windows;

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    public partial class SelectTreeBuilderDialog : Window
    {
        public SelectTreeBuilderDialog(SelectTreeDialogViewModel viewModel)
        {
            InitializeComponent();

            ViewModel = viewModel;
            this.DataContext = viewModel;

            Title = Common.Properties.LocalizableResourcesUI.SelectDialogTitle;
        }

        public ISelectDialogViewModel ViewModel { get; private set; }
    }
}
