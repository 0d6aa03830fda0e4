using System.Text;
using System.Windows;
using BelteTia.DataAccess;
using BelteTia.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace BelteTia
{
    /// <summary>
    /// Prepares the encodings and the database, then shows the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // ImportViewModel reads code page 1252 in a static field, so the provider comes first.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            using (var db = new ApplicationDbContext())
            {
                db.Database.Migrate();
            }

            MainViewModel.EnsureCataloguesInitialized();

            var window = new MainWindow { DataContext = new MainViewModel() };
            window.Show();
        }
    }
}
