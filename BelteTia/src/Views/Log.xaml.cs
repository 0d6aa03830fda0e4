namespace BelteTia.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for Log.xaml.
    /// </summary>
    public partial class Log : UserControl
    {
        public Log()
        {
            this.InitializeComponent();
        }
    }
}
