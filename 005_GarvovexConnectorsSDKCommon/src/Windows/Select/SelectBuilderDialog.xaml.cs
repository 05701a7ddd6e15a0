/*
 * Shows the select dialog window bound to a view model, and tells that view model when the window
 * closes.
 */
using System;
using System.Windows;

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    /// <summary>
    /// Select fields dialog. Contains hierarchically ordered fields, leveraging tree view capabilities.
    /// </summary>
    public partial class SelectBuilderDialog : Window
    {
        public SelectBuilderDialog(SelectDialogViewModel viewModel)
        {
            InitializeComponent();
            // DataContext and ViewModel hold the same instance, and the close handler casts
            // ViewModel back to SelectDialogViewModel, so that concrete type is required.
            this.DataContext = ViewModel = viewModel;
            Title = Properties.LocalizableResourcesUI.SelectDialogTitle;
        }

        public ISelectDialogViewModel ViewModel { get; private set; }

        private void SelectBuilderDialog_OnClosed(object sender, EventArgs e)
        {
            ((SelectDialogViewModel)ViewModel).SetViewClosed();
        }
    }
}
