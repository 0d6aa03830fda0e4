namespace BelteTia.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for Settings.xaml.
    /// </summary>
    public partial class Settings : UserControl
    {
        public Settings()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Replaces each copied row with only the value of the current cell's column, so single
        /// values can be copied.
        /// </summary>
        private void DataGrid_OnCopyingRowClipboardContent(object? sender, System.Windows.Controls.DataGridRowClipboardEventArgs e)
        {
            if (sender is not DataGrid datagrid) return;

            var currentCell = datagrid.CurrentCell;
            var currentCellValue =
                e.ClipboardRowContent[currentCell.Column.DisplayIndex];

            // Delete out the existing content
            e.ClipboardRowContent.Clear();

            // Add back our new value
            e.ClipboardRowContent.Add(currentCellValue);
        }
    }
}
