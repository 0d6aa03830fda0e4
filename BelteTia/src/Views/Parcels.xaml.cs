/*
 * Code-behind for a parcel grid that passes grid activity to a ParcelsViewModel. Finished cell
 * edits flag the parcel as modified and turn on saving. Selection changes rebuild the view model's
 * selected list. Clipboard copies keep only the current column.
 */
using BelteTia.ViewModels;

namespace BelteTia.Views
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for Parcels.xaml.
    /// </summary>
    public partial class Parcels : UserControl
    {
        public Parcels()
        {
            this.InitializeComponent();
        }
        #region Grid events
        /// <summary>
        /// The view model comes from the grid's own DataContext, and the parcel is recorded once
        /// for each cell edit that ends.
        /// </summary>
        private void Grid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (sender is not FrameworkElement grid) return;
            if (e.Row?.Item is not Model.Parcel parcel) return;
            var vm = grid.DataContext as ParcelsViewModel;
            if (vm != null)
            {
                vm.CanSaveParcels = true;
                vm.ModifiedParcels.Add(parcel);
            }
        }

        private void DataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext is not ParcelsViewModel vm) return;
            
            if(sender is not DataGrid grid) return;

            // Emptied first so the list mirrors the grid's whole current selection, not just the
            // newly added items.
            vm.SelectedParcels.Clear();

            foreach (var selectedItem in grid.SelectedItems)
            {
                if (selectedItem is not Model.Parcel parcel) continue;
                vm.SelectedParcels.Add(parcel);
            }
        }
        
        /// <summary>
        /// Runs once per copied row; because the current cell's column is the same for every row, a
        /// multi-row copy gives one value per row.
        /// </summary>
        private void DataGrid_OnCopyingRowClipboardContent(object? sender, DataGridRowClipboardEventArgs e)
        {
            if (sender is not DataGrid datagrid) return;

            var currentCell = datagrid.CurrentCell;
            // Without a current cell the whole rows are copied.
            if (currentCell.Column == null) return;
            // Row content follows display order, so a cell in the third displayed column is read
            // at index 2.
            var currentCellValue =
                e.ClipboardRowContent[currentCell.Column.DisplayIndex];

            // Delete out the existing content
            e.ClipboardRowContent.Clear();

            // Add back our new value
            e.ClipboardRowContent.Add(currentCellValue);
        }
        #endregion
    }
}
