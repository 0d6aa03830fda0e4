/*
 * Code-behind for a prices grid that mirrors its selection into a PricesViewModel and narrows
 * clipboard copies to the current column. On each selection change all five selected lists are
 * emptied and refilled from the grid's selected items, sorted by their model type.
 */
namespace BelteTia.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using ViewModels;

    /// <summary>
    /// Interaction logic for Prices.xaml.
    /// </summary>
    public partial class Prices : UserControl
    {
        public Prices()
        {
            this.InitializeComponent();
        }
        private void DataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext is not PricesViewModel vm) return;
            
            if(sender is not DataGrid grid) return;

            // Clearing every list, not just the one matching this grid's items, keeps entries from
            // an earlier selection from lingering.
            vm.SelectedCustomServicePrices.Clear();
            vm.SelectedInvoiceServices.Clear();
            vm.SelectedPrices.Clear();
            vm.SelectedServicePrices.Clear();
            vm.SelectedSurchargePrices.Clear();
            // The type checks are separate ifs, so an item matching several types lands in each
            // matching list, and items of other types are skipped.
            foreach (var selectedItem in grid.SelectedItems)
            {
                if (selectedItem is Model.ServicePrice servicePrice)
                    vm.SelectedServicePrices.Add(servicePrice);
                if (selectedItem is Model.CustomServicePrice customServicePrice)
                    vm.SelectedCustomServicePrices.Add(customServicePrice);
                if (selectedItem is Model.InvoiceService invoiceService)
                    vm.SelectedInvoiceServices.Add(invoiceService);
                if (selectedItem is Model.Price price)
                    vm.SelectedPrices.Add(price);
                if (selectedItem is Model.Surcharge surcharge)
                    vm.SelectedSurchargePrices.Add(surcharge);
            }
        }
        /// <summary>
        /// Runs once per copied row and replaces that row's content with only the value under the
        /// current cell's column.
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
