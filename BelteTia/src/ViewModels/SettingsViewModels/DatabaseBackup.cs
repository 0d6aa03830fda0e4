/*
 * Represents one database backup file. It is either parsed from an existing file or created under
 * a given name and stamped with the current time. FileName builds the pattern name, underscore,
 * timestamp, underscore, database file name, and the FileInfo constructor reverses that pattern.
 * IsValid becomes true only when parsing succeeds or a name is supplied.
 */
using System;
using System.Globalization;
using System.IO;
using BelteTia.Utilities;
using Microsoft.Extensions.Logging;
using BelteTia.Utilities.FileHelper;
using LoggerFactory = BelteTia.Utilities.LoggerFactory;

namespace BelteTia.ViewModels.SettingsViewModels
{
	public class DatabaseBackup : BaseViewModel
	{
		private readonly ILogger _logger = LoggerFactory.Instance.CreateLogger(nameof(DatabaseBackup));
		private DateTime _dateTaken = DateTime.Now;

		public DateTime DateTaken
		{
			get => _dateTaken;
			set
			{
				RaisePropertyChanged(ref _dateTaken, value, nameof(DateTaken));
				// FileName is built from the date, so bindings to it must refresh when the date
				// changes.
				OnPropertyChanged("FileName");
			}
		}

		private double _size;

		public bool IsValid;
		private const string DateFormat = "yyyyMMdd-HHmmss";

		public string FileName => Name + "_" + DateTaken.ToString(DateFormat) + "_" + ApplicationSettings.DatabasePath.Name;

		public double Size
		{
			get => _size;
			set => RaisePropertyChanged(ref _size, value, nameof(Size));
		}

		private string _backupName = "User";

		public string Name
		{
			get => _backupName;
			set => RaisePropertyChanged(ref _backupName, value, nameof(Name));
		}

		public static string Extension => ".db";

		public DatabaseBackup(FileInfo backupFile)
		{
			// A wrong extension or a missing file leaves IsValid false and the remaining fields at
			// their defaults.
			if (backupFile.Extension != Extension || !backupFile.Exists)
				return;
			var separatorIndex = backupFile.Name.IndexOf('_');
			if (separatorIndex < 0)
				return;
			var name = backupFile.Name.Substring(0, separatorIndex);
			// Removing the name prefix and the database-name suffix should leave only the
			// timestamp text.
			var dateText = backupFile.Name.Replace(name + "_", "").Replace("_" + ApplicationSettings.DatabasePath.Name, "");
			try
			{
				DateTaken = DateTime.ParseExact(dateText, DateFormat, CultureInfo.InvariantCulture);
				Size = FileUtility.GetFileSizeInMB(backupFile);
				Name = name;
				IsValid = true;
			}
			catch (Exception ex)
			{
				// A timestamp that does not match DateFormat lands here, and IsValid stays false.
				_logger.LogCritical(ex, "Could not parse backup file date");
				SystemMessageHandler.AddMessage("Fehler beim Auslesend der Sicherungen.", true);
			}
		}

		/// <summary>
		/// DateTaken keeps its initializer value, the moment this object was constructed.
		/// </summary>
		public DatabaseBackup(string backupName)
		{
			Name = backupName;
			IsValid = true;
		}
	}
}
