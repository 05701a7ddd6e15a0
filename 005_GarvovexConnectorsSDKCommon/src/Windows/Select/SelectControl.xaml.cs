/*
 * Keeps the data context view model's SelectedFields list in step with a selector. Each selection
 * change removes the fields that were deselected and then adds the ones that were newly selected.
 */
using System.Windows;
using System.Windows.Controls;
using Garvovex.Connectors.SDK.Common.Properties;

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    /// <summary>
    /// Interaction logic for SelectControl.xaml
    /// </summary>
    public partial class SelectControl : UserControl
    {
        #region Constructors
        public SelectControl()
        {
            InitializeComponent();
        }
        #endregion
 
        #region Event handlers.

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Removals are applied before additions. The data context must be a
            // SelectDialogViewModel for either loop to reach SelectedFields.
            foreach (object item in e.RemovedItems)
            {
                ((this.DataContext) as SelectDialogViewModel).SelectedFields.Remove(item as SelectBuilderField);
            }

            foreach (object item in e.AddedItems)
            {
                ((this.DataContext) as SelectDialogViewModel).SelectedFields.Add(item as SelectBuilderField);
            }
        }
        #endregion
    }
}
