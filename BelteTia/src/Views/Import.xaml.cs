namespace BelteTia.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for Import.xaml.
    /// </summary>
    public partial class Import : UserControl
    {
        public Import()
        {
            this.InitializeComponent();
        }
    }
}
