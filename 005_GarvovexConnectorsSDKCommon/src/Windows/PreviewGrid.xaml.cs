/*
 * A user control that shows a DataTable in a grid, with DataSource and MaxRowCountVisibility as
 * bindable dependency properties.
 */
using System.Windows;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    using System.Data;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for PreviewGrid.xaml
    /// </summary>
    public partial class PreviewGrid : UserControl
    {
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register("DataSource", typeof(DataTable), typeof(PreviewGrid));

        public static readonly DependencyProperty MaxRowCountVisibilityProperty =
            DependencyProperty.Register("MaxRowCountVisibility", typeof(Visibility), typeof(PreviewGrid));

        public DataTable DataSource { get { return (DataTable)this.GetValue(PreviewGrid.DataSourceProperty); } set { this.SetValue(PreviewGrid.DataSourceProperty, value); } }

        public Visibility MaxRowCountVisibility
        {
            get { return (Visibility)GetValue(MaxRowCountVisibilityProperty); }
            set { SetValue(MaxRowCountVisibilityProperty, value); }
        }

        public PreviewGrid()
        {
            this.InitializeComponent();
        }

        private void PreviewDatagrid_OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (this.DataSource != null)
                e.Column.Header = this.DataSource.Columns[e.Column.Header.ToString()].Caption;
        }
    }
}
