/*
 * Backs a settings page: it shows where the working directory, database and invoice template live,
 * moves the working directory, makes and restores SQLite backups, checks for and installs a newer
 * version, and edits the country table. Most commands run their work on thread-pool tasks, and
 * changes to the bound collections and to Progress made from those tasks are sent through the WPF
 * dispatcher. The update path is a chain: CheckForUpdate sets OnlineVersion, which gates
 * DownloadMsiCommand; DownloadMsi starts an asynchronous download whose completion handler runs
 * UpdateApplication, which launches the updater and shuts the application down. Backups are listed
 * once at construction and then extended as new ones are made.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.Utilities;
using BelteTia.Utilities.FileHelper;
using Application = System.Windows.Application;

namespace BelteTia.ViewModels.SettingsViewModels
{
    public class SettingsViewModel : PageViewModel
    {
        /// <summary>
        /// Logger used for every failure path in this class: file moves, backups, restores, updates
        /// and country edits.
        /// </summary>
        private readonly ILogger _logger = Utilities.LoggerFactory.Instance.CreateLogger("SettingsViewModel");

        /// <summary>
        /// Captured from ApplicationSettings when the view model is built; in this file only
        /// SetWorkingDir changes it afterwards, through the WorkingDirectory setter, and only after
        /// ApplicationSettings has already been updated.
        /// </summary>
        private string _workingDirectory = ApplicationSettings.WorkingDirectory;

        #region Properties

        /// <summary>
        /// Download progress as a fraction from 0 to 1, not a percentage;
        /// client_DownloadProgressChanged computes it and the completion handler forces it to 1 on
        /// success.
        /// </summary>
        private double _progress;

        /// <summary>
        /// Starts as new Version(), which is 0.0, so until the first successful check
        /// OnlineVersionIsNewer is false for any installed version.
        /// </summary>
        private Version _onlineVersion = new();
        /// <summary>
        /// Cleared at the start of each download and set to true only by a successful one.
        /// </summary>
        private bool _msiIsDownloaded;
        /// <summary>
        /// Replaced as a whole instance by GetCountries rather than cleared and refilled;
        /// SaveCountries writes back whatever the user edited in it.
        /// </summary>
        private ObservableCollection<Country> _countries = new();
        /// <summary>
        /// Filled from backup files in the database folder at construction and appended to by
        /// BackupDatabase; nothing in this class removes entries.
        /// </summary>
        private ObservableCollection<DatabaseBackup> _databaseBackups = new();

        public double Progress
        {
            get => _progress;
            set => RaisePropertyChanged(ref _progress, value);
        }

        public string WorkingDirectory
        {
            get => _workingDirectory;
            set
            {
                RaisePropertyChanged(ref _workingDirectory, value);
                // DatabasePath and TemplatePath are getters over ApplicationSettings with no field
                // of their own, so their change notifications are raised here alongside
                // WorkingDirectory to make bound views re-read them.
                OnPropertyChanged(nameof(DatabasePath));
                OnPropertyChanged(nameof(TemplatePath));
            }
        }

        /// <summary>
        /// Read from ApplicationSettings on every get and never cached here, so a refreshed binding
        /// shows whatever ApplicationSettings holds at that moment.
        /// </summary>
        public string DatabasePath => ApplicationSettings.DatabasePath.FullName;

        /// <summary>
        /// Measured from the database file on each read; no notification is raised for it in this
        /// file, so a bound view keeps the size from its last read, for example from before a
        /// restore replaced the file.
        /// </summary>
        public string DatabaseSize => $"{FileUtility.GetFileSizeInMB(new FileInfo(ApplicationSettings.DatabasePath.FullName))} MB";

        public string TemplatePath => ApplicationSettings.InvoiceTemplatePath;

        /// <summary>
        /// Version online
        /// </summary>
        public Version OnlineVersion
        {
            get => _onlineVersion;
            set
            {
                RaisePropertyChanged(ref _onlineVersion, value);
                // OnlineVersionIsNewer is derived from this value, so it is raised on every
                // assignment; CanUpdate also depends on it but is raised separately by
                // CheckForUpdate.
                OnPropertyChanged(nameof(OnlineVersionIsNewer));
            }
        }

        /// <summary>
        /// True only when the installed version sorts strictly below the online one: installed
        /// 1.4.2 against online 1.5.0 gives -1 and so true, while equal versions give 0 and false.
        /// Version compares component by component and treats a missing component as lower, so 1.4
        /// counts as below 1.4.0. A null OnlineVersion makes CompareTo return a positive value and
        /// so false.
        /// </summary>
        public bool OnlineVersionIsNewer => ApplicationSettings.ProgramVersion.CompareTo(OnlineVersion) < 0;

        public bool MsiIsDownloaded
        {
            get => _msiIsDownloaded;
            set => RaisePropertyChanged(ref _msiIsDownloaded, value);
        }

        /// <summary>
        /// Depends on a file on disk, which raises no change event of its own, so CheckForUpdate
        /// and the download completion handler raise CanUpdate explicitly after anything that could
        /// change it.
        /// </summary>
        public bool CanUpdate => OnlineVersionIsNewer && ApplicationSettings.LocalMsiPath.Exists;

        public ObservableCollection<Country> Countries
        {
            get => _countries;
            set => RaisePropertyChanged(ref _countries, value);
        }

        public ObservableCollection<DatabaseBackup> DatabaseBackups
        {
            get => _databaseBackups;
            set => RaisePropertyChanged(ref _databaseBackups, value);
        }

        /// <summary>
        /// Explore Working Directory
        /// </summary>
        public ICommand ExploreWorkingDirCommand => new Command(() =>
        {
            // Each read of this property builds a new Command. Explorer is opened on the folder
            // that holds the database file, taken from ApplicationSettings.DatabasePath rather
            // than from the WorkingDirectory field.
            _ = new Process
            {
                StartInfo =
                {
                    FileName = "explorer.exe",
                    UseShellExecute = true,
                    Arguments = ApplicationSettings.DatabasePath.DirectoryName
                }
            }.Start();
        });

        /// <summary>
        /// Explore Templates Directory
        /// </summary>
        public ICommand ExploreTemplatesDirectoryCommand => new Command(() =>
        {
            // The template path is a string, so it is wrapped in a FileInfo only to take its
            // parent folder; FileInfo reports that folder whether or not the template file exists.
            _ = new Process
            {
                StartInfo =
                {
                    FileName = "explorer.exe",
                    UseShellExecute = true,
                    Arguments = new FileInfo(ApplicationSettings.InvoiceTemplatePath).DirectoryName
                }
            }.Start();
        });

        /// <summary>
        /// Open the Database in the Default Program for sqlite3
        /// </summary>
        public ICommand OpenDatabaseCommand => new Command(() =>
        {
            // With UseShellExecute the database path goes to the Windows shell, which opens it in
            // whatever program is registered for the file's extension.
            _ = new Process
            {
                StartInfo =
                {
                    FileName = ApplicationSettings.DatabasePath.FullName,
                    UseShellExecute = true,
                }
            }.Start();
        });

        /// <summary>
        /// Sichern der Datenbank
        /// </summary>
        public ICommand BackupDatabaseCommand => new Command(async () =>
        {
            // The SQLite backup runs on a thread-pool thread so the UI stays responsive; the label
            // passed on goes into the DatabaseBackup constructor, which supplies the backup's file
            // name. The boolean result is discarded because BackupDatabase reports the outcome
            // through SystemMessageHandler itself.
            await Task.Run(() =>
            {
                BackupDatabase(ApplicationSettings.DatabasePath, "User");
            });
        });

        /// <summary>
        /// The command parameter is cast with as, so anything other than a DatabaseBackup arrives
        /// as null and RestoreDatabase returns without doing anything.
        /// </summary>
        public ICommand RestoreDatabaseCommand => new CommandParam(async (param) =>
        {
            await Task.Run(() =>
            {
                RestoreDatabase(param as DatabaseBackup);
            });
        });

        /// <summary>
        /// Prüfe auf Update
        /// </summary>
        public ICommand CheckForUpdateCommand => new Command(async () =>
        {
            // CheckForUpdate blocks on an inner task while it fetches the online version, so it is
            // started on a thread-pool thread here rather than on the UI thread.
            await Task.Run(CheckForUpdate);
        });

        /// <summary>
        /// Save Changes to Countries
        /// </summary>
        public ICommand SaveCountriesCommand => new Command(async () =>
        {
            // Runs SaveCountries on a thread-pool thread; success or failure is reported by
            // SaveCountries itself through SystemMessageHandler.
            await Task.Run(SaveCountries);
        });

        /// <summary>
        /// Reinitialize Countries
        /// </summary>
        public ICommand ReinitializeCountriesCommand => new Command(async () =>
        {
            // Replaces every row in the country table with the built-in list from
            // GenerateCountries and then reloads Countries, so edits not yet saved are dropped
            // along with the old collection.
            await Task.Run(ReinitializeCountries);
        });

        /// <summary>
        /// Lade ein Update Herunter
        /// </summary>
        public ICommand DownloadMsiCommand => new Command(async () => await Task.Run(DownloadMsi),
            () => OnlineVersionIsNewer);

        /// <summary>
        /// Unlike the other commands this one is not wrapped in Task.Run, because SetWorkingDir
        /// shows a modal folder dialog and changes the cursor on the calling thread.
        /// </summary>
        public ICommand SetWorkingDirCommand => new Command(SetWorkingDir);

        #endregion

        #region Konstruktoren

        public SettingsViewModel(MainViewModel mvm)
            : base(mvm)
        {
            // The update check and the country load are handed to LoadInBackground, whereas
            // GetDatabaseBackups runs directly in the constructor and adds to DatabaseBackups
            // without the dispatcher, so the backup list is already filled when the constructor
            // returns.
            LoadInBackground(CheckForUpdate);

            GetDatabaseBackups();

            LoadInBackground(GetCountries);
        }

        #endregion

        #region Methoden

        private void SetWorkingDir()
        {
            // Starts empty so that the catch block has a value to log even when the dialog throws
            // before a folder is chosen.
            string selectedDir = "";

            try
            {
                var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    RootFolder = Environment.SpecialFolder.MyDocuments,
                };
                var result = dialog.ShowDialog();
                // Any result other than OK, such as cancelling, leaves the directory, the files
                // and the settings unchanged.
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    selectedDir = dialog.SelectedPath;
                    // The target must hold nothing at its top level except an optional file named
                    // Settings.xml; any other file or any subfolder rejects it. For example, a
                    // folder with only Settings.xml passes, while one with Settings.xml and
                    // notes.txt is refused with an error message and nothing is moved.
                    if (Directory.EnumerateFileSystemEntries(selectedDir, "*.*").Any(x => Path.GetFileName(x) != "Settings.xml"))
                    {
                        SystemMessageHandler.AddMessage("Verzeichnis muss leer sein", isError: true);
                        return;
                    }

                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                    // Files move first, and ApplicationSettings and the bound property are
                    // switched only after MoveFiles returns, so a move that throws leaves both
                    // still pointing at the old directory.
                    MoveFiles(WorkingDirectory, selectedDir);

                    ApplicationSettings.WorkingDirectory = selectedDir;

                    // Set after ApplicationSettings because this setter raises DatabasePath and
                    // TemplatePath changes, and those getters read ApplicationSettings when the
                    // view re-queries them.
                    WorkingDirectory = dialog.SelectedPath;

                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the dialog, the emptiness check or the move ends here with a
                // log entry and an error message for the user.
                _logger.LogCritical(ex, "Error setting working dir {WorkingDirectory}", selectedDir);
                SystemMessageHandler.AddMessage("Fehler beim Verschieben des Arbeitsverzeichnisses", isError: true);
            }
        }

        private static void MoveFiles(string oldPath, string newPath)
        {
            // Walks every file below oldPath, subfolders included, and moves it to the same
            // relative place under newPath. The target comes from text replacement on the full
            // path: with oldPath C:\Data and newPath D:\New, C:\Data\Templates\a.docx becomes
            // D:\New\Templates\a.docx. Folders are never moved as such; they appear in the target
            // only as files need them.
            foreach (var file in Directory.GetFiles(oldPath, "*.*",
                         SearchOption.AllDirectories))
            {
                // The match is case-sensitive and anywhere in the full path, so
                // C:\Data\Logs\app.txt stays where it is, and so does any file whose folder or
                // name merely contains Logs.
                if(file.Contains("Logs", StringComparison.Ordinal))
                    continue;

                var fileInfo = new FileInfo(file.Replace(oldPath, newPath));
                // Missing target folders are created first because File.Move does not create them.
                if(!fileInfo.Directory.Exists) fileInfo.Directory.Create();
                // File.Move throws when a file already exists at the target, and that exception
                // propagates to SetWorkingDir's catch block.
                File.Move(file, fileInfo.FullName);
            }
        }

        private void GetDatabaseBackups()
        {
            // Only the top level of the database folder is searched, for names ending in
            // DatabaseBackup.Extension.
            var backupFiles = Directory.GetFiles(ApplicationSettings.DatabasePath.DirectoryName, "*" + DatabaseBackup.Extension);

            foreach (var backup in backupFiles)
            {
                var fileInfo = new FileInfo(backup);

                if (fileInfo.Name.Equals("ApplicationDB.db", StringComparison.OrdinalIgnoreCase))
                    continue; //Skip Backup for Readonly Database

                var databaseBackup = new DatabaseBackup(fileInfo);

                // DatabaseBackup decides from the file itself whether it qualifies; files it marks
                // invalid are left out of the list without any message.
                if (!databaseBackup.IsValid)
                {
                    continue;
                }

                // Entries are appended in the order Directory.GetFiles returned them, which is not
                // guaranteed to be sorted.
                DatabaseBackups.Add(databaseBackup);
            }
        }

        /// <summary>
        /// Datenbank sichern
        /// </summary>
        private bool BackupDatabase(FileInfo activeApplicationDatabase, string name)
        {
            try
            {
                // Both guards return false without a user message, unlike the failures further
                // down; a null argument is caught by the first guard through the null-conditional
                // access.
                if (string.IsNullOrEmpty(activeApplicationDatabase?.DirectoryName))
                    return false;
                if (!activeApplicationDatabase.Exists)
                    return false;

                // The backup is written next to the live database under the file name that
                // DatabaseBackup supplies, so GetDatabaseBackups finds it the next time this view
                // model is constructed.
                var databaseBackup = new DatabaseBackup(name);

                var fileBak = Path.Combine(activeApplicationDatabase.DirectoryName, databaseBackup.FileName);

                // Opening a SQLite connection on a path with no file yet creates the file, so the
                // destination needs no preparation.
                using var sourceDbConnection = new SqliteConnection($"Data Source={activeApplicationDatabase.FullName}");

                using var destinationDbConnection = new SqliteConnection($"Data Source={fileBak}");

                // Both connections must be open for the backup call; they are closed explicitly
                // before the file check below, and the using declarations dispose them when the
                // method leaves.
                sourceDbConnection.Open();
                destinationDbConnection.Open();
                // SQLite's online backup copies the database page by page through the open source
                // connection, giving a consistent copy even while other connections use the same
                // file, which a plain file copy does not guarantee.
                sourceDbConnection.BackupDatabase(destinationDbConnection);
                destinationDbConnection.Close();
                sourceDbConnection.Close();

                var backupFile = new FileInfo(fileBak);
                // Checked after the connections are closed, as a second test that the backup
                // actually produced a file before it is listed.
                if (!backupFile.Exists)
                {
                    _logger.LogCritical("Backup file does not exist");
                    SystemMessageHandler.AddMessage("Fehler beim Sichern der Datenbank", isError: true);

                    return false;
                }

                databaseBackup.Size = FileUtility.GetFileSizeInMB(backupFile);

                // Reached through the commands on a thread-pool thread, so the add is sent to the
                // UI thread; when Application.Current is null the backup file exists but no entry
                // is added to the list.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    DatabaseBackups.Add(databaseBackup);
                });

                SystemMessageHandler.AddMessage("Sicherung der Datenbank abgeschlossen");

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error creating Backup");
                SystemMessageHandler.AddMessage("Fehler beim Sichern der Datenbank", isError: true);
            }

            return false;
        }

        private void RestoreDatabase(DatabaseBackup databaseBackup)
        {
            // A null backup, including a command parameter of the wrong type, ends here without
            // any message.
            if (databaseBackup == null)
                return;

            // The backup is located by file name inside the current database folder, not by a
            // stored path; if it is missing, nothing happens and no message is shown.
            var databaseFile = new FileInfo(Path.Combine(ApplicationSettings.DatabasePath.DirectoryName, databaseBackup.FileName));
            if (!databaseFile.Exists)
                return;

            // A fresh backup labelled Restore is taken before anything is deleted, so the state
            // being replaced can itself be restored later and appears in the list; if that backup
            // fails, the restore is abandoned and the live database is left untouched.
            if (!BackupDatabase(ApplicationSettings.DatabasePath, "Restore"))
            {
                SystemMessageHandler.AddMessage("Backup konnte vor der Wiederherstellung nicht erfolgreich erstellt werden.", isError: false);
                return;
            }

            // Pooled connections, the backup's among them, keep the database file open.
            SqliteConnection.ClearAllPools();
            // The live file is deleted first because FileInfo.CopyTo without an overwrite flag
            // throws when the destination exists.
            ApplicationSettings.DatabasePath.Delete();

            // The backup is copied rather than moved, so it stays on disk and in DatabaseBackups
            // after the restore.
            databaseFile.CopyTo(ApplicationSettings.DatabasePath.FullName!);

            SystemMessageHandler.AddMessage($"Restore des Backups {databaseFile.Name} erfolgreich");
        }

        /// <summary>
        /// Applikation beenden und Updater starten
        /// </summary>
        private void UpdateApplication()
        {
            try
            {
                // The updater is looked for beside the running application's binaries; if it is
                // missing, the thrown FileNotFoundException is handled by the catch below like any
                // other failure, which tells the user to update manually.
                var updaterExeFileInfo = new FileInfo(Path.Combine(AppContext.BaseDirectory, "Updater.exe"));

                if (!updaterExeFileInfo.Exists)
                    throw new FileNotFoundException($"Updater.exe could not be found in {updaterExeFileInfo.DirectoryName}");

                //In User Directory kopieren
                var destinationPath = new FileInfo(Path.Combine(ApplicationSettings.LocalMsiPath.DirectoryName, "Updater.exe"));
                // An earlier copy is deleted because CopyTo without an overwrite flag refuses an
                // existing target.
                if (destinationPath.Exists) destinationPath.Delete();
                updaterExeFileInfo.CopyTo(destinationPath.FullName);

                // The updater receives three arguments in this order: the downloaded MSI path, the
                // current process name and the path of the running executable. MainModule can be
                // null, in which case the last entry is null.
                var arguments = new List<string> { ApplicationSettings.LocalMsiPath.FullName, Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().MainModule?.FileName };

                // This Process.Start overload takes the arguments as a list and quotes each one,
                // so paths containing spaces reach the updater as single arguments.
                Process.Start(destinationPath.FullName, arguments!);

                //Application schließen
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // WPF requires Shutdown on the UI thread, while this method runs on the thread
                    // that raised the download-completed event; it is reached only after the
                    // updater process has been started.
                    Application.Current?.Shutdown();
                });

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating Application");
                SystemMessageHandler.AddMessage("Fehler beim Update", isError: true);
                SystemMessageHandler.AddMessage("Update manuell durchführen");
            }
        }

        /// <summary>
        /// Herunterladen des Updates
        /// </summary>
        private void DownloadMsi()
        {
            // Reached through DownloadMsiCommand, whose can-execute check requires
            // OnlineVersionIsNewer. The flag is cleared and any earlier MSI deleted before
            // starting, so CanUpdate, which tests the file's existence, reads false until a new
            // file has been written.
            MsiIsDownloaded = false;

            if (!ApplicationSettings.LocalMsiPath.Directory.Exists) ApplicationSettings.LocalMsiPath.Directory.Create();
            if (ApplicationSettings.LocalMsiPath.Exists) ApplicationSettings.LocalMsiPath.Delete();

            // DownloadFileAsync returns at once; progress and the outcome arrive only through the
            // two handlers, which is why they are attached before the call.
            var client = new WebClient();
            client.DownloadProgressChanged += client_DownloadProgressChanged;
            client.DownloadFileCompleted += client_DownloadFileCompleted;
            client.DownloadFileAsync(new Uri(ApplicationSettings.MsiDownloadUrl), ApplicationSettings.LocalMsiPath.FullName);
        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Both counts are copied into doubles so the division below is fractional: 512 of 2048
            // bytes gives 0.25, where integer division would give 0.
            double bytesIn = e.BytesReceived;
            double totalBytes = e.TotalBytesToReceive;

            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Without a content length the total is -1, and the bar waits for the end.
                Progress = totalBytes > 0 ? bytesIn / totalBytes : 0;
            });
        }

        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A cancelled download and a failed one take the same path; for a cancellation e.Error
            // may be null, which the logger accepts.
            if (e.Cancelled || e.Error != null)
            {
                _logger.LogError(e.Error, "Error downloading update");
                try
                {
                    // The partly written MSI is deleted so a later CanUpdate check does not
                    // mistake it for a finished download; a failure to delete is only logged and
                    // does not stop the error message.
                    if (File.Exists(ApplicationSettings.LocalMsiPath.FullName))
                        File.Delete(ApplicationSettings.LocalMsiPath.FullName);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error deleting incomplete update");
                }
                SystemMessageHandler.AddMessage("Fehler beim Herunterladen des Updates", isError: true);
                OnPropertyChanged(nameof(CanUpdate));
                return;
            }

            // Progress is forced to exactly 1 because the last progress event may not have reached
            // the total, for instance when the server sent no length and the bar stayed at 0.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Progress = 1;
            });
            MsiIsDownloaded = true;
            OnPropertyChanged(nameof(CanUpdate));
            // The one-second pause runs on the event thread after the progress and flag changes
            // have been posted, and before UpdateApplication starts the updater and closes the
            // application.
            Thread.Sleep(1000);
            UpdateApplication();
        }

        /// <summary>
        /// On Off Update
        /// </summary>
        private void CheckForUpdate()
        {
            try
            {
                // The asynchronous fetch is wrapped in Task.Run and waited on with Result, which
                // blocks this thread; a failure surfaces as an AggregateException, is caught below
                // and leaves OnlineVersion at its previous value.
                OnlineVersion = Task.Run(async () =>
                    await global::Utilities.VersionChecker.GetOnlineVersion(ApplicationSettings.OnlineVersionUrl)).Result;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error getting online Version");
            }

            // Exactly one of the two messages is shown per call. After a failed fetch the message
            // depends on the last known OnlineVersion, so with the initial 0.0 it reports that the
            // newest version is installed.
            if (!OnlineVersionIsNewer)
                SystemMessageHandler.AddMessage("Aktuellste Version ist installiert");

            if (OnlineVersionIsNewer)
                SystemMessageHandler.AddMessage("Neue Version verfügbar");

            // OnlineVersion's setter already raises OnlineVersionIsNewer, but that setter is
            // skipped when the fetch throws, so both derived properties are raised again here to
            // refresh bindings in every case.
            OnPropertyChanged(nameof(OnlineVersionIsNewer));
            OnPropertyChanged(nameof(CanUpdate));
        }

        internal static void UpdateSoftwareUrls()
        {
            // Static and internal, so it can run without a settings page instance. If either
            // stored URL contains the old host marker, both URLs are reset together to the
            // constants on ApplicationSettings, so the pair is never left half changed; otherwise
            // stored URLs stay as they are.
            if (ApplicationSettings.OnlineVersionUrl.Contains("old-updates.example") ||
                ApplicationSettings.MsiDownloadUrl.Contains("old-updates.example"))
            {
                ApplicationSettings.OnlineVersionUrl = ApplicationSettings.ONLINEVERSIONURL;
                ApplicationSettings.MsiDownloadUrl = ApplicationSettings.MSIDOWNLOADURL;
            }
        }

        private void SaveCountries()
        {
            try
            {
                // One context serves the whole save, so every insert and update is written by the
                // single SaveChanges call after the loop.
                using (var db = new ApplicationDbContext())
                {
                    foreach (var country in Countries)
                    {
                        // An empty Code stops the whole save before SaveChanges, so none of the
                        // other edits are written either; the collection keeps the user's edits
                        // for another attempt.
                        if (string.IsNullOrEmpty(country.Code))
                        {
                            SystemMessageHandler.AddMessage("Code und Zone müssen ausgefüllt sein.", isError: true);
                            return;
                        }

                        // Existence is decided by Code with one database query per country. An
                        // existing row is attached and marked Modified, so SaveChanges updates all
                        // of its columns from the edited object, matched by the entity's key; a
                        // Code not yet in the table becomes an insert.
                        if (db.Countries.Any(x => x.Code == country.Code))
                        {
                            db.Attach(country);
                            db.Entry(country).State = EntityState.Modified;
                        }
                        else
                        {
                            db.Countries.Add(country);
                        }
                    }

                    db.SaveChanges();

                    SystemMessageHandler.AddMessage("Länder gespeichert.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error saving countries.");
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Länder", isError: false);
            }
        }

        private void ReinitializeCountries()
        {
            try
            {
                using var db = new ApplicationDbContext();

                // RemoveRange enumerates db.Countries, which loads every row so it can be marked
                // deleted; nothing reaches the database until SaveChanges.
                db.Countries.RemoveRange(db.Countries);

                db.Countries.AddRange(GenerateCountries());

                // Deletions and new rows are written by this one SaveChanges, which EF Core runs
                // in a single transaction for a relational provider, so a failure leaves the old
                // rows in place.
                db.SaveChanges();

                // The list is reloaded from the database rather than taken from GenerateCountries
                // directly, so the view shows the rows as stored and ordered by Zone.
                GetCountries();

                SystemMessageHandler.AddMessage("Länder neu eingelesen.");
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error initializing countries.");
                SystemMessageHandler.AddMessage("Fehler beim neu Einlesen der Länder", isError: true);
            }
        }

        private void GetCountries()
        {
            var countries = new List<Country>();

            using (var db = new ApplicationDbContext())
            {
                // ToList pulls all rows first, then OrderBy sorts in memory by Zone; OrderBy is
                // stable, so countries with the same Zone keep the order the query returned them
                // in.
                countries = db.Countries.ToList().OrderBy(x=>x.Zone).ToList();

                // The collection is replaced with a new instance on the UI thread, and the
                // property setter raises the change so bindings switch to it; when
                // Application.Current is null, Countries is left unchanged.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Countries = new ObservableCollection<Country>(countries);
                });
            }
        }

        internal static IEnumerable<Country> GenerateCountries()
        {
            // Seed data for the country table. Each Code is two letters and is what SaveCountries
            // uses to find existing rows; OldCode is empty for most entries, and most entries
            // share Zone 99. A new list is built on each call, so callers may change entries
            // without affecting later calls.
            var list = new List<Country>();
            list.Add(new Country { OldCode = "", Code = "EG", Name = "Ägypten", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GQ", Name = "Äquatorialguinea", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "ET", Name = "Äthiopien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AF", Name = "Afghanistan", Zone = 99 });
            list.Add(new Country { OldCode = "AL", Code = "AL", Name = "Albanien", Zone = 8 });
            list.Add(new Country { OldCode = "", Code = "DZ", Name = "Algerien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AS", Name = "Amerikanisch-Samoa", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "VI", Name = "Amerikanische Jungferninseln", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AD", Name = "Andorra", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AO", Name = "Angola", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AI", Name = "Anguilla", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AG", Name = "Antigua und Barbuda", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AR", Name = "Argentinien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AM", Name = "Armenien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AW", Name = "Aruba", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AZ", Name = "Aserbaidschan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AU", Name = "Australien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BS", Name = "Bahamas", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BH", Name = "Bahrain", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BD", Name = "Bangladesch", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BB", Name = "Barbados", Zone = 99 });
            list.Add(new Country { OldCode = "B", Code = "BE", Name = "Belgien", Zone = 3 });
            list.Add(new Country { OldCode = "", Code = "BZ", Name = "Belize", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BJ", Name = "Benin", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BM", Name = "Bermuda", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BT", Name = "Bhutan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BO", Name = "Bolivien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BQ", Name = "Bonaire, Sint Eustatius und Saba", Zone = 99 });
            list.Add(new Country { OldCode = "BIH", Code = "BA", Name = "Bosnien und Herzegowina", Zone = 8 });
            list.Add(new Country { OldCode = "", Code = "BW", Name = "Botswana", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BR", Name = "Brasilien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "IO", Name = "Brit. Territ.im Ind. Ozean", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "VG", Name = "Britische Jungferninseln", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BN", Name = "Brunei Darussalam", Zone = 99 });
            list.Add(new Country { OldCode = "BG", Code = "BG", Name = "Bulgarien", Zone = 4 });
            list.Add(new Country { OldCode = "", Code = "BF", Name = "Burkina Faso", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BI", Name = "Burundi", Zone = 99 });
            list.Add(new Country { OldCode = "CL", Code = "CL", Name = "Chile", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CN", Name = "China", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CK", Name = "Cookinseln", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CR", Name = "Costa Rica", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CW", Name = "Curacao", Zone = 99 });
            list.Add(new Country { OldCode = "DK", Code = "DK", Name = "Dänemark", Zone = 3 });
            list.Add(new Country { OldCode = "D", Code = "DE", Name = "Deutschland", Zone = 1 });
            list.Add(new Country { OldCode = "", Code = "DM", Name = "Dominica", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "DO", Name = "Dominikanische Republik", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "DJ", Name = "Dschibuti", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "EC", Name = "Ecuador", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SV", Name = "El Salvador", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CI", Name = "Elfenbeinküste", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "ER", Name = "Eritrea", Zone = 99 });
            list.Add(new Country { OldCode = "EE", Code = "EE", Name = "Estland", Zone = 6 });
            list.Add(new Country { OldCode = "FO", Code = "FO", Name = "Färöer", Zone = 8 });
            list.Add(new Country { OldCode = "", Code = "FK", Name = "Falklandinseln", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "FJ", Name = "Fidschi", Zone = 99 });
            list.Add(new Country { OldCode = "FIN", Code = "FI", Name = "Finnland", Zone = 5 });
            list.Add(new Country { OldCode = "F", Code = "FR", Name = "Frankreich", Zone = 4 });
            list.Add(new Country { OldCode = "", Code = "GF", Name = "Französisch-Guayana", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PF", Name = "Französisch-Polynesien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GA", Name = "Gabun", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GM", Name = "Gambia", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GE", Name = "Georgien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GH", Name = "Ghana", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GI", Name = "Gibraltar", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TE", Name = "Globaler Kunde", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GD", Name = "Grenada", Zone = 99 });
            list.Add(new Country { OldCode = "GR", Code = "GR", Name = "Griechenland", Zone = 7 });
            list.Add(new Country { OldCode = "", Code = "GL", Name = "Grönland", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GP", Name = "Guadeloupe", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GU", Name = "Guam", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GT", Name = "Guatemala", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GN", Name = "Guinea", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GW", Name = "Guinea-Bissau", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GY", Name = "Guyana", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KA", Name = "GLS intern (KA)", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "HT", Name = "Haiti", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "HN", Name = "Honduras", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "HK", Name = "Hongkong", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "IN", Name = "Indien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "ID", Name = "Indonesien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "IQ", Name = "Irak", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "IR", Name = "Iran", Zone = 99 });
            list.Add(new Country { OldCode = "IRL", Code = "IE", Name = "Irland", Zone = 6 });
            list.Add(new Country { OldCode = "IS", Code = "IS", Name = "Island", Zone = 8 });
            list.Add(new Country { OldCode = "", Code = "IL", Name = "Israel", Zone = 99 });
            list.Add(new Country { OldCode = "I", Code = "IT", Name = "Italien", Zone = 4 });
            list.Add(new Country { OldCode = "", Code = "JM", Name = "Jamaika", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "JP", Name = "Japan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "YE", Name = "Jemen", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "JO", Name = "Jordanien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KY", Name = "Kaimaninseln", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KH", Name = "Kambodscha", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CM", Name = "Kamerun", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CA", Name = "Kanada", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CV", Name = "Kap Verde", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KZ", Name = "Kasachstan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "QA", Name = "Katar", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KE", Name = "Kenia", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KG", Name = "Kirgisistan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KI", Name = "Kiribati", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CC", Name = "Kokosinseln", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CO", Name = "Kolumbien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KM", Name = "Komoren", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CD", Name = "Kongo (Demokrat. Republik)", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CG", Name = "Kongo (Republik)", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KR", Name = "Korea (Republik Südkorea)", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "XK", Name = "Kosovo", Zone = 99 });
            list.Add(new Country { OldCode = "HR", Code = "HR", Name = "Kroatien", Zone = 4 });
            list.Add(new Country { OldCode = "", Code = "CU", Name = "Kuba", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KW", Name = "Kuwait", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "LA", Name = "Laos", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "LS", Name = "Lesotho", Zone = 99 });
            list.Add(new Country { OldCode = "LV", Code = "LV", Name = "Lettland", Zone = 6 });
            list.Add(new Country { OldCode = "", Code = "LB", Name = "Libanon", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "LR", Name = "Liberia", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "LY", Name = "Libyen", Zone = 99 });
            list.Add(new Country { OldCode = "LI", Code = "LI", Name = "Liechtenstein", Zone = 99 });
            list.Add(new Country { OldCode = "LT", Code = "LT", Name = "Litauen", Zone = 6 });
            list.Add(new Country { OldCode = "L", Code = "LU", Name = "Luxemburg", Zone = 3 });
            list.Add(new Country { OldCode = "", Code = "MO", Name = "Macao", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MG", Name = "Madagaskar", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MW", Name = "Malawi", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MY", Name = "Malaysia", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MV", Name = "Malediven", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "ML", Name = "Mali", Zone = 99 });
            list.Add(new Country { OldCode = "MLT", Code = "MT", Name = "Malta", Zone = 7 });
            list.Add(new Country { OldCode = "", Code = "MA", Name = "Marokko", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MH", Name = "Marshallinseln", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MQ", Name = "Martinique", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MR", Name = "Mauretanien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MU", Name = "Mauritius", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "YT", Name = "Mayotte", Zone = 99 });
            list.Add(new Country { OldCode = "MK", Code = "MK", Name = "Mazedonien", Zone = 8 });
            list.Add(new Country { OldCode = "", Code = "MX", Name = "Mexiko", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "FM", Name = "Mikronesien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MD", Name = "Moldawien", Zone = 99 });
            list.Add(new Country { OldCode = "MC", Code = "MC", Name = "Monaco", Zone = 4 });
            list.Add(new Country { OldCode = "", Code = "MN", Name = "Mongolei", Zone = 99 });
            list.Add(new Country { OldCode = "MNT", Code = "ME", Name = "Montenegro", Zone = 8 });
            list.Add(new Country { OldCode = "", Code = "MS", Name = "Montserrat", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MZ", Name = "Mosambik", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MM", Name = "Myanmar", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "NA", Name = "Namibia", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "NR", Name = "Nauru", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "NP", Name = "Nepal", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "NC", Name = "Neukaledonien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "NZ", Name = "Neuseeland", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "NI", Name = "Nicaragua", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AN", Name = "Niederländische Antillen", Zone = 99 });
            list.Add(new Country { OldCode = "NL", Code = "NL", Name = "Niederlande", Zone = 3 });
            list.Add(new Country { OldCode = "", Code = "NE", Name = "Niger", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "NG", Name = "Nigeria", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "NF", Name = "Norfolkinsel", Zone = 99 });
            list.Add(new Country { OldCode = "N", Code = "NO", Name = "Norwegen", Zone = 6 });
            list.Add(new Country { OldCode = "", Code = "MP", Name = "Nördliche Marianen", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "OM", Name = "Oman", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TL", Name = "Osttimor", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PK", Name = "Pakistan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PS", Name = "Palästinensische Autonomiegebiete", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PW", Name = "Palau", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PA", Name = "Panama", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PG", Name = "Papua-Neuguinea", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PY", Name = "Paraguay", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PE", Name = "Peru", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PH", Name = "Philippinen", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PN", Name = "Pitcairninseln", Zone = 99 });
            list.Add(new Country { OldCode = "PL", Code = "PL", Name = "Polen", Zone = 3 });
            list.Add(new Country { OldCode = "P", Code = "PT", Name = "Portugal", Zone = 6 });
            list.Add(new Country { OldCode = "", Code = "PR", Name = "Puerto Rico", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "RE", Name = "Réunion", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "RW", Name = "Ruanda", Zone = 99 });
            list.Add(new Country { OldCode = "RO", Code = "RO", Name = "Rumänien", Zone = 4 });
            list.Add(new Country { OldCode = "", Code = "RU", Name = "Russische Föderation", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "ST", Name = "São Tomé und Príncipe", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BL", Name = "Saint Barthélemy", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "MF", Name = "Saint Martin (franz. Teil)", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "PM", Name = "Saint Pierre und Miquelon", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SB", Name = "Salomonen", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "ZM", Name = "Sambia", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "WS", Name = "Samoa", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SM", Name = "San Marino", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SA", Name = "Saudi-Arabien", Zone = 99 });
            list.Add(new Country { OldCode = "S", Code = "SE", Name = "Schweden", Zone = 5 });
            list.Add(new Country { OldCode = "CH", Code = "CH", Name = "Schweiz", Zone = 3 });
            list.Add(new Country { OldCode = "", Code = "SN", Name = "Senegal", Zone = 99 });
            list.Add(new Country { OldCode = "SRB", Code = "RS", Name = "Serbien", Zone = 4 });
            list.Add(new Country { OldCode = "", Code = "SC", Name = "Seychellen", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SL", Name = "Sierra Leone", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "ZW", Name = "Simbabwe", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SG", Name = "Singapur", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SX", Name = "Sint Maarten (niederl. Teil)", Zone = 99 });
            list.Add(new Country { OldCode = "SK", Code = "SK", Name = "Slowakei", Zone = 3 });
            list.Add(new Country { OldCode = "SLO", Code = "SI", Name = "Slowenien", Zone = 2 });
            list.Add(new Country { OldCode = "", Code = "SO", Name = "Somalia", Zone = 99 });
            list.Add(new Country { OldCode = "E", Code = "ES", Name = "Spanien", Zone = 6 });
            list.Add(new Country { OldCode = "", Code = "LK", Name = "Sri Lanka", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "KN", Name = "St. Kitts und Nevis", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "LC", Name = "St. Lucia", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "VC", Name = "St. Vincent und die Grenadinen", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SD", Name = "Sudan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SR", Name = "Suriname", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SZ", Name = "Swasiland", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "SY", Name = "Syrien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "ZA", Name = "Südafrika", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "GS", Name = "Südgeorgien & Südliche Sandwichinseln", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TJ", Name = "Tadschikistan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TW", Name = "Taiwan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TZ", Name = "Tansania", Zone = 99 });
            list.Add(new Country { OldCode = "T", Code = "TH", Name = "Thailand", Zone = 9 });
            list.Add(new Country { OldCode = "", Code = "TG", Name = "Togo", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TO", Name = "Tonga", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TT", Name = "Trinidad und Tobago", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TD", Name = "Tschad", Zone = 99 });
            list.Add(new Country { OldCode = "CZ", Code = "CZ", Name = "Tschechische Republik", Zone = 3 });
            list.Add(new Country { OldCode = "", Code = "TN", Name = "Tunesien", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TM", Name = "Turkmenistan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TC", Name = "Turks- und Caicosinseln", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "TV", Name = "Tuvalu", Zone = 99 });
            list.Add(new Country { OldCode = "TR", Code = "TR", Name = "Türkei", Zone = 7 });
            list.Add(new Country { OldCode = "", Code = "UG", Name = "Uganda", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "UA", Name = "Ukraine", Zone = 99 });
            list.Add(new Country { OldCode = "H", Code = "HU", Name = "Ungarn", Zone = 2 });
            list.Add(new Country { OldCode = "", Code = "UY", Name = "Uruguay", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "UZ", Name = "Usbekistan", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "US", Name = "USA", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "VU", Name = "Vanuatu", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "VA", Name = "Vatikanstadt", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "VE", Name = "Venezuela", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "AE", Name = "Vereinigte Arabische Emirate", Zone = 99 });
            list.Add(new Country { OldCode = "GB", Code = "GB", Name = "Vereinigtes Königreich", Zone = 4 });
            list.Add(new Country { OldCode = "", Code = "VN", Name = "Vietnam", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "WF", Name = "Wallis und Futuna", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "BY", Name = "Weißrussland", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CX", Name = "Weihnachtsinsel", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "EH", Name = "Westsahara", Zone = 99 });
            list.Add(new Country { OldCode = "", Code = "CF", Name = "Zentralafrikanische Republik", Zone = 99 });
            list.Add(new Country { OldCode = "CY", Code = "CY", Name = "Zypern", Zone = 7 });
            // The only entry with Zone 0 comes last in this list, but GetCountries sorts by Zone,
            // so after a reload it is shown first.
            list.Add(new Country { OldCode = "A", Code = "AT", Name = "Österreich", Zone = 0 });

            return list;
        }

        public static IEnumerable<Service> ServiceCatalog()
        {
            // Every Type here is one of four unit strings: Paket, %, Stück or Sendung. Ids fall
            // into the 30xxx to 34xxx ranges but are not strictly ascending, for example 33_012
            // sits among the 32xxx entries and 34_222 comes before 34_220. Names repeat under
            // different Ids, such as Diesel for both 30_201 and 30_202, so a Name alone does not
            // identify an entry.
            var list = new List<Service>
            {
                new Service { Id = 30000, Name = "BusinessParcel", Type = "Paket"},
                new Service { Id = 30100, Name = "Pick&ReturnService", Type = "Paket"},
                new Service { Id = 30_101, Name = "Pick&ShipService", Type = "Paket"},
                new Service { Id = 30_102, Name = "HazardousGoodsService", Type = "Paket"},
                new Service
                {
                    Id = 30_103,
                    Name = "CashService",
                    Type = "Paket"
                },
                new Service { Id = 30_104, Name = "ExchangeService", Type = "Paket" },
                new Service { Id = 30_105, Name = "ShopDeliveryService", Type = "Paket" },
                new Service { Id = 30_106, Name = "ShopReturnService", Type = "Paket" },
                new Service { Id = 30_107, Name = "IntercompanyService", Type = "Paket" },
                new Service { Id = 30_108, Name = "IdentPINService", Type = "Paket" },
                new Service { Id = 30_109, Name = "DeliveryAtWorkService", Type = "Paket" },
                new Service { Id = 30_110, Name = "IdentService", Type = "Paket" },
                new Service { Id = 30_115, Name = "AddresseeOnlyService", Type = "Paket" },
                new Service { Id = 30_116, Name = "ExchangeEmptyService", Type = "Paket" },
                new Service { Id = 30_117, Name = "DocumentReturnService", Type = "Paket" },
                new Service { Id = 30_118, Name = "DepositService", Type = "Paket" },
                new Service { Id = 30_134, Name = "FlexDeliveryService", Type = "Paket"},
                new Service
                {
                    Id = 30_145,
                    Name = "LimitedQuantitiesService",
                    Type = "Paket"
                },
                new Service
                {
                    Id = 30_159,
                    Name = "Zustellung Privatadresse",
                    Type = "Paket"
                },
                new Service
                {
                    Id = 30_160,
                    Name = "AddOnLiabilityService 1.000",
                    Type = "Paket"
                },
                new Service
                {
                    Id = 30_161,
                    Name = "AddOnLiabilityService 2.000",
                    Type = "Paket"
                },
                new Service
                {
                    Id = 30_162,
                    Name = "AddOnLiabilityService 3.500",
                    Type = "Paket"
                },
                new Service { Id = 30_200, Name = "Maut Verkehr National", Type = "Paket" },
                new Service { Id = 30_201, Name = "Diesel", Type = "%" },
                new Service { Id = 30_202, Name = "Diesel", Type = "%" },
                new Service { Id = 30_203, Name = "Adressklärung", Type = "Paket" },
                new Service { Id = 30_205, Name = "Rückführung nicht zustellbare Pakete", Type = "Paket" },
                new Service { Id = 30_207, Name = "Marge Inland", Type = "%" },
                new Service { Id = 30_209, Name = "Nicht sorterfähiges Gut", Type = "Paket" },
                new Service { Id = 30_210, Name = "Nicht sorterfähiges Gut", Type = "Paket" },
                new Service { Id = 30_211, Name = "Nicht sorterfähiges Gut", Type = "Paket" },
                new Service { Id = 30_213, Name = "Einlagerung", Type = "Paket" },
                new Service { Id = 30_215, Name = "Servicepauschale National", Type = "Stück" },
                new Service { Id = 30_217, Name = "Überlänge", Type = "Paket" },
                new Service { Id = 30_224, Name = "Sendungsabschlag", Type = "Paket" },
                new Service { Id = 30_228, Name = "Manuelle Erfassung Empfängerdaten", Type = "Paket" },
                new Service { Id = 30_230, Name = "Discount Diesel", Type = "%" },
                new Service { Id = 30_232, Name = "Maut Verkehr National", Type = "%" },
                new Service { Id = 30_236, Name = "Maut Verkehr National Retoure", Type = "Paket" },
                new Service { Id = 30_242, Name = "Saison", Type = "%" },
                new Service { Id = 30_243, Name = "KlimaProtect", Type = "%" },
                new Service { Id = 30_244, Name = "Großpaket", Type = "Paket" },
                new Service { Id = 30_261, Name = "Diesel Floater", Type = "%" },
                new Service { Id = 31_003, Name = "EuroBusinessParcel", Type = "Paket" },
                new Service { Id = 31_007, Name = "EuroBusinessParcel", Type = "Paket" },
                new Service { Id = 31_100, Name = "Pick&ReturnService (E)", Type = "Paket" },
                new Service { Id = 31_101, Name = "Pick&ShipService (E)", Type = "Paket" },
                new Service { Id = 31_102, Name = "HazardousGoodsService international", Type = "Paket" },
                new Service { Id = 31_103, Name = "CashService (E)", Type = "Paket" },
                new Service { Id = 31_105, Name = "ShopDeliveryService (E)", Type = "Paket" },
                new Service { Id = 31_106, Name = "ShopReturnService (E)", Type = "Paket" },
                new Service { Id = 31_143, Name = "FlexDeliveryService (E)", Type = "Paket" },
                new Service { Id = 31_145, Name = "LimitedQuantitiesService (E)", Type = "Paket" },
                new Service { Id = 31_159, Name = "Zustellung Privatadresse (E)", Type = "Paket" },
                new Service { Id = 31_160, Name = "AddOnLiabilityService 1.000 (E)", Type = "Paket" },
                new Service { Id = 31_161, Name = "AddOnLiabilityService 2.000 (E)", Type = "Paket" },
                new Service { Id = 31_162, Name = "AddOnLiabilityService 3.500 (E)", Type = "Paket" },
                new Service { Id = 31_200, Name = "Maut Verkehr International (E)", Type = "Paket" },
                new Service { Id = 31_201, Name = "Diesel (E)", Type = "%" },
                new Service { Id = 31_202, Name = "Diesel (E)", Type = "%" },
                new Service { Id = 31_203, Name = "Adressklärung (E)", Type = "Paket" },
                new Service { Id = 31_205, Name = "Rückführung nicht zustellbare Pakete (E)", Type = "Paket" },
                new Service { Id = 31_207, Name = "Marge Export (E)", Type = "%" },
                new Service { Id = 31_209, Name = "Nicht sorterfähiges Gut (E)", Type = "Paket" },
                new Service { Id = 31_210, Name = "Nicht sorterfähiges Gut (E)", Type = "Paket" },
                new Service { Id = 31_211, Name = "Nicht sorterfähiges Gut (E)", Type = "Paket" },
                new Service { Id = 31_213, Name = "Einlagerung (E)", Type = "Paket" },
                new Service { Id = 31_215, Name = "Servicepauschale Export", Type = "Stück" },
                new Service { Id = 31_217, Name = "Überlänge (E)", Type = "Paket" },
                new Service { Id = 31_224, Name = "Sendungsabschlag (E)", Type = "Paket" },
                new Service { Id = 31_228, Name = "Manuelle Erfassung Empfängerdaten (E)", Type = "Paket" },
                new Service { Id = 31_230, Name = "Discount Diesel (E)", Type = "%" },
                new Service { Id = 31_232, Name = "Maut Verkehr International (E)", Type = "%" },
                new Service { Id = 31_236, Name = "Maut Verkehr International Retoure (E)", Type = "Paket", },
                new Service { Id = 31_242, Name = "Saison (E)", Type = "%" },
                new Service { Id = 31_243, Name = "KlimaProtect (E)", Type = "%" },
                new Service { Id = 31_244, Name = "Großpaket (E)", Type = "Paket" },
                new Service { Id = 31_261, Name = "Diesel Floater (E)", Type = "%" },
                new Service { Id = 33_012, Name = "GlobalExpressParcel", Type = "Paket", },
                new Service { Id = 32_100, Name = "Pick&Return-/ Pick&Ship Verzollung Non-EU-Land", Type = "Sendung" },
                new Service { Id = 32_200, Name = "Maut Verkehr International (G)", Type = "Paket" },
                new Service { Id = 32_201, Name = "Diesel (G)", Type = "%" },
                new Service { Id = 32_202, Name = "Diesel (G)", Type = "%" },
                new Service { Id = 32_203, Name = "Adressklärung (G)", Type = "Paket", },
                new Service { Id = 32_205, Name = "Rückführung nicht zustellbare Pakete (G)", Type = "Paket" },
                new Service { Id = 32_207, Name = "Marge Export (G)", Type = "%" },
                new Service { Id = 32_209, Name = "Nicht sorterfähiges Gut (G)", Type = "Paket" },
                new Service { Id = 32_210, Name = "Nicht sorterfähiges Gut (G)", Type = "Paket" },
                new Service { Id = 32_211, Name = "Nicht sorterfähiges Gut (G)", Type = "Paket" },
                new Service { Id = 32_213, Name = "Einlagerung (G)", Type = "Paket" },
                new Service { Id = 32_217, Name = "Verzollung Drittländer", Type = "Sendung" },
                new Service { Id = 32_225, Name = "Verzollung EFTA / GB", Type = "Sendung" },
                new Service { Id = 32_226, Name = "Freischreibung", Type = "Sendung" },
                new Service { Id = 32_228, Name = "Manuelle Erfassung Empfängerdaten (G)", Type = "Paket" },
                new Service { Id = 32_230, Name = "Discount Diesel (G)", Type = "%" },
                new Service { Id = 32_232, Name = "Maut Verkehr International (G)", Type = "%" },
                new Service { Id = 32_233, Name = "Verzollung Türkei", Type = "Sendung" },
                new Service { Id = 32_234, Name = "Verzollung Drittländer", Type = "Sendung" },
                new Service { Id = 32_235, Name = "Freischreibung", Type = "Sendung" },
                new Service { Id = 32_236, Name = "Maut Verkehr International Retoure (G)", Type = "Paket" },
                new Service { Id = 32_241, Name = "Verzollung GB (IC18)", Type = "Sendung" },
                new Service { Id = 32_242, Name = "Saison (G)", Type = "%" },
                new Service { Id = 32_243, Name = "KlimaProtect (G)", Type = "%" },
                new Service { Id = 32_261, Name = "Diesel Floater (G)", Type = "%" },
                new Service { Id = 32_317, Name = "Überlänge (G)", Type = "Paket" },
                new Service
                {
                    Id = 33_009,
                    Name = "ExpressParcel",
                    Type = "Paket"
                },
                new Service { Id = 33_013, Name = "ExpressParcel Sendung", Type = "Sendung" },
                new Service { Id = 33_100, Name = "Pick&ReturnService", Type = "Paket" },
                new Service
                {
                    Id = 33_101,
                    Name = "Pick&ShipService",
                    Type = "Paket"
                },
                new Service { Id = 33_103, Name = "CashService", Type = "Paket" },
                new Service { Id = 33_123, Name = "09:00Service", Type = "Paket" },
                new Service { Id = 33_124, Name = "10:00Service", Type = "Paket" },
                new Service { Id = 33_126, Name = "12:00Service", Type = "Paket" },
                new Service { Id = 33_130, Name = "Saturday12.00Service", Type = "Paket" },
                new Service { Id = 33_131, Name = "SaturdayService", Type = "Paket", },
                new Service { Id = 33_147, Name = "09:00Service Sendung", Type = "Sendung" },
                new Service { Id = 33_148, Name = "10:00Service Sendung", Type = "Sendung" },
                new Service { Id = 33_149, Name = "12:00Service Sendung", Type = "Sendung" },
                new Service { Id = 33_151, Name = "Saturday12:00Service Sendung", Type = "Sendung" },
                new Service { Id = 33_156, Name = "SaturdayService", Type = "Sendung" },
                new Service
                {
                    Id = 33_159,
                    Name = "Zustellung Privatadresse",
                    Type = "Paket"
                },
                new Service
                {
                    Id = 33_160,
                    Name = "AddOnLiabilityService 1.000",
                    Type = "Paket"
                },
                new Service
                {
                    Id = 33_161,
                    Name = "AddOnLiabilityService 2.000",
                    Type = "Paket"
                },
                new Service
                {
                    Id = 33_162,
                    Name = "AddOnLiabilityService 3.500",
                    Type = "Paket"
                },
                new Service { Id = 33_163, Name = "CashService", Type = "Sendung" },
                new Service { Id = 33_164, Name = "Pick&ReturnService", Type = "Sendung", },
                new Service { Id = 33_165, Name = "Pick&ShipService", Type = "Sendung", },
                new Service { Id = 33_166, Name = "AddOnLiabilityService 1.000", Type = "Sendung", },
                new Service { Id = 33_167, Name = "AddOnLiabilityService 2.000", Type = "Sendung" },
                new Service { Id = 33_168, Name = "AddOnLiabilityService 3.500", Type = "Sendung", },
                new Service
                {
                    Id = 33_169,
                    Name = "Zustellung Privatadresse Sendung",
                    Type = "Sendung"
                },
                new Service
                {
                    Id = 34_219,
                    Name = "Storno Pick&Return-/ Pick&Ship-Auftrag",
                    Type = "Paket"
                },
                new Service
                {
                    Id = 34_222,
                    Name = "IT - Service, Beratung & Miete",
                    Type = "Stück"
                },
                new Service
                {
                    Id = 34_220,
                    Name = "Vorfinanzierungskosten",
                    Type = "%"
                },
            };

            // The list is built afresh on each call, so changes a caller makes to it do not carry
            // over to later calls.
            return list;
        }
        #endregion
    }
}
