/*
 * Tests application settings stored in the database, the update-address migration in the settings
 * view model, fetching the online version over HTTP, and parsing database backup file names. Each
 * test first calls TestDatabase.Create(seeded: false). That gives a fresh, migrated, empty
 * database, so every setting starts out missing. The tests share that working-directory setting,
 * so the Database collection keeps them from running at the same time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BelteTia.Utilities;
using BelteTia.ViewModels.SettingsViewModels;
using Utilities;
using Xunit;

namespace BelteTia.Tests
{
    [Collection("Database")]
    public class SettingsTests
    {
        [Fact]
        public void ApplicationSettings_AreStoredInTheSettingsTableWithDefaultsWhenMissing()
        {
            TestDatabase.Create(seeded: false);
            // With nothing stored, the getters fall back to defaults: the URL constant, 0, and a
            // Rechnungen folder under the working directory.
            Assert.Equal(ApplicationSettings.ONLINEVERSIONURL, ApplicationSettings.OnlineVersionUrl);
            Assert.Equal(0, ApplicationSettings.LastInvoiceNumber);
            Assert.Equal(Path.Combine(ApplicationSettings.WorkingDirectory, "Rechnungen"), ApplicationSettings.InvoiceGenerationPath);

            // Port 1 only gives a distinguishable value; nothing is fetched from it.
            ApplicationSettings.MsiDownloadUrl = "http://127.0.0.1:1/Setup.msi";
            ApplicationSettings.LastInvoiceNumber = 42;

            Assert.Equal("http://127.0.0.1:1/Setup.msi", ApplicationSettings.MsiDownloadUrl);
            Assert.Equal(42, ApplicationSettings.LastInvoiceNumber);
        }

        [Fact]
        public void UpdateSoftwareUrls_ReplacesOldUpdateAddressesOnly()
        {
            TestDatabase.Create(seeded: false);
            ApplicationSettings.OnlineVersionUrl = "http://127.0.0.1:1/version.txt";
            // A local address is not treated as old, so this call leaves OnlineVersionUrl as set.
            SettingsViewModel.UpdateSoftwareUrls();
            Assert.Equal("http://127.0.0.1:1/version.txt", ApplicationSettings.OnlineVersionUrl);

            ApplicationSettings.MsiDownloadUrl = "https://old-updates.example/InvoiceSetup.msi";
            // Once MsiDownloadUrl holds the old address, one call resets both URLs to their
            // constants, including the local OnlineVersionUrl.
            SettingsViewModel.UpdateSoftwareUrls();
            Assert.Equal(ApplicationSettings.ONLINEVERSIONURL, ApplicationSettings.OnlineVersionUrl);
            Assert.Equal(ApplicationSettings.MSIDOWNLOADURL, ApplicationSettings.MsiDownloadUrl);
        }

        [Fact]
        public async Task OnlineVersion_IsReadFromTheConfiguredServer()
        {
            TestDatabase.Create(seeded: false);
            // Binding to port 0 lets the system pick a free port. The listener is then stopped so
            // that HttpListener can serve on that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            var serving = Task.Run(async () =>
            {
                // Exactly two requests are answered, one per GetOnlineVersion call. Awaiting
                // serving at the end confirms both arrived.
                for (var i = 0; i < 2; i++)
                {
                    var context = await server.GetContextAsync();
                    // The version file ends in "\r\n", so the parse must tolerate a trailing line
                    // break. Any other path returns text that is not a version, which must surface
                    // as ArgumentException or a derived type.
                    var body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/version.txt" ? "2.5.1\r\n" : "kein Update");
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            ApplicationSettings.OnlineVersionUrl = $"http://127.0.0.1:{port}/version.txt";

            Assert.Equal(new Version(2, 5, 1), await VersionChecker.GetOnlineVersion(ApplicationSettings.OnlineVersionUrl));
            await Assert.ThrowsAnyAsync<ArgumentException>(() => VersionChecker.GetOnlineVersion($"http://127.0.0.1:{port}/other.txt"));
            await serving;
        }

        [Fact]
        public void DatabaseBackup_IsReadFromItsFileName()
        {
            TestDatabase.Create(seeded: false);
            var directory = ApplicationSettings.DatabasePath.DirectoryName;
            // The name follows Name_yyyyMMdd-HHmmss_ApplicationDB.db. The file holds 1572864
            // bytes, which is 1.5 × 1024 × 1024, so Size is expected in megabytes as 1.5.
            var file = new FileInfo(Path.Combine(directory, "User_20240131-142505_ApplicationDB.db"));
            File.WriteAllBytes(file.FullName, new byte[1572864]);

            var backup = new DatabaseBackup(file);

            Assert.True(backup.IsValid);
            Assert.Equal(("User", new DateTime(2024, 1, 31, 14, 25, 5), 1.5), (backup.Name, backup.DateTaken, backup.Size));
            Assert.Equal(file.Name, backup.FileName);

            // The same name with a .txt extension makes the backup invalid.
            var other = new FileInfo(Path.Combine(directory, "User_20240131-142505_ApplicationDB.txt"));
            File.WriteAllText(other.FullName, "");
            Assert.False(new DatabaseBackup(other).IsValid);
        }
    }
}
