/*
 * Exposes the program's configuration as static properties. Most values are key/value rows in the
 * database Settings table and fall back to built-in defaults when a row is missing or unreadable.
 * Directory and installer paths come from BaseSettings and its JSON file. Each get and set opens
 * its own ApplicationDbContext, so nothing is cached and every read reflects the database at that
 * moment. WorkingDirectory also feeds DatabasePath and the default InvoiceGenerationPath.
 */
using BelteTia.DataAccess;
using System;
using System.Windows;
using System.Reflection;
using System.IO;
using BelteTia.Model;
using System.Net.Http;

namespace BelteTia.Utilities
{
    public static class ApplicationSettings
    {
        internal const string ONLINEVERSIONURL = "https://updates.example/version.txt";
        internal const string MSIDOWNLOADURL = "https://updates.example/InvoiceSetup.msi";

        public static string LogDirectoryPath => BaseSettings.LogDirectory;

        /// <summary>
        /// The ?? fallback works because a missing row yields a null string. Setting the property
        /// stores the text, so a stored value replaces the constant on every later read.
        /// </summary>
        public static string OnlineVersionUrl { get => GetSetting<string>("OnlineVersionUrl") ?? ONLINEVERSIONURL; set => SetSetting("OnlineVersionUrl", value); }
        public static string MsiDownloadUrl { get => GetSetting<string>("MsiDownloadUrl") ?? MSIDOWNLOADURL; set => SetSetting("MsiDownloadUrl", value); }
        public static string InvoiceTemplatePath { get => GetSetting<string>("InvoiceTemplatePath") ?? Path.Combine(AppContext.BaseDirectory, "Templates", "invoice.html"); set => SetSetting("InvoiceTemplatePath", value); }
        public static string InitialCustomerImportCsvPath { get => GetSetting<string>("InitialCustomerImportCsvPath") ?? Path.Combine(AppContext.BaseDirectory, "Templates", "customers.csv"); set => SetSetting("InitialCustomerImportCsvPath", value); }
        public static string InitialCustomerPricesImportCsvPath { get => GetSetting<string>("InitialCustomerPricesImportCsvPath") ?? Path.Combine(AppContext.BaseDirectory, "Templates", "customer_prices.csv"); set => SetSetting("InitialCustomerPricesImportCsvPath", value); }
        public static string InvoiceGenerationPath { get => GetSetting<string>("InvoiceGenerationPath") ?? Path.Combine(WorkingDirectory, "Rechnungen"); set => SetSetting("InvoiceGenerationPath", value); }
        /// <summary>
        /// A missing row or an unparsable value gives 0, because converting null to int throws and
        /// GetSetting then returns default.
        /// </summary>
        public static int LastInvoiceNumber { get => GetSetting<int>("LastInvoiceNumber"); set => SetSetting("LastInvoiceNumber", value); }
        public static string WorkingDirectory { get => BaseSettings.WorkingDirectory; set => BaseSettings.SetWorkingDirectory(value); }
        public static FileInfo DatabasePath => new FileInfo(Path.Combine(WorkingDirectory, @"ApplicationDB" + ViewModels.SettingsViewModels.DatabaseBackup.Extension));
        public static FileInfo LocalMsiPath => new FileInfo(BaseSettings.LocalMsiPath);
        public static Version ProgramVersion => Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Finds the row by its key and converts the stored text with Convert.ChangeType. Any
        /// exception, including an unreachable database, is swallowed and default(T) is returned.
        /// For example, if the key is absent and T is int, ChangeType(null, int) throws and the
        /// result is 0; if T is string, the result is null.
        /// </summary>
        private static T GetSetting<T>(string key)
        {
            try
            {
                T value = default;
                using (var ctx = new ApplicationDbContext())
                {
                    string settingValue = ctx.Settings.Find(key)?.Value;
                    value = (T)Convert.ChangeType(settingValue, typeof(T));
                }
                return value;
            }
            catch (Exception)
            { }

            return default;
        }

        /// <summary>
        /// Adds a new Setting row named by the key if none exists, then writes value.ToString() (a
        /// null value stays null) and saves at once, so 42 is stored as "42".
        /// </summary>
        private static void SetSetting(string key, object value)
        {
            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                Setting setting = dbContext.Settings.Find(key);

                if (setting == null)
                {
                    setting = new Setting() { Name = key };
                    dbContext.Settings.Add(setting);
                }

                setting.Value = value?.ToString();
                dbContext.SaveChanges();
            }
        }
    }
}
