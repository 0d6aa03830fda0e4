namespace BelteTia.Views
{
    using System.Windows.Controls;
    using ViewModels;

    /// <summary>
    /// Interaction logic for Invoices.xaml.
    /// </summary>
    public partial class Invoices : UserControl
    {
        public Invoices()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// All five grids share this handler, so both selection lists are rebuilt from the grid
        /// that changed; selecting in one grid empties the selections of the others.
        /// </summary>
        private void DataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext is not InvoicesViewModel vm) return;

            if (sender is not DataGrid grid) return;

            vm.SelectedInvoices.Clear();
            vm.SelectedCredits.Clear();
            foreach (var selectedItem in grid.SelectedItems)
            {
                if (selectedItem is Model.Invoice invoice)
                    vm.SelectedInvoices.Add(invoice);
                if (selectedItem is Model.Credit credit)
                    vm.SelectedCredits.Add(credit);
            }
        }
    }
}
