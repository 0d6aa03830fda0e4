namespace BelteTia.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for Customers.xaml.
    /// </summary>
    public partial class Customers : UserControl
    {
        public Customers()
        {
            this.InitializeComponent();
        }
    }
}
