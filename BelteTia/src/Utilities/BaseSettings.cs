/*
 * Keeps a few machine-wide paths in a Settings.json file, under a tenant-named folder in the
 * common application data directory. When the file or a value is absent, it supplies defaults
 * beneath that folder.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BelteTia.Utilities
{
    public class BaseSettings
    {
        public static readonly string TenantName = "Fernwald Logistik";
        private static readonly string ProgramDataHomeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TenantName) ?? "";
        private static readonly string SettingsFilePath = Path.Combine(ProgramDataHomeDir, "Settings.json");
        /// <summary>
        /// Each of these properties re-reads and parses the file on every access. A missing,
        /// unreadable or malformed file gives null and so the default path.
        /// </summary>
        public static string WorkingDirectory => DeserializeSettingsFile()?.WorkingDirectory ?? ProgramDataHomeDir;
        public static string LogDirectory => DeserializeSettingsFile()?.LogDirectory ?? Path.Combine(ProgramDataHomeDir, "Logs");
        public static string LocalMsiPath => DeserializeSettingsFile()?.LocalMsiPath ?? Path.Combine(ProgramDataHomeDir, "Installer", "InvoiceSetup.msi");

        private static SettingsFile DeserializeSettingsFile()
        {
            try
            {
                if (!File.Exists(SettingsFilePath))
                    return null;

                var json = File.ReadAllText(SettingsFilePath);
                return JsonSerializer.Deserialize<SettingsFile>(json);
            }
            catch (Exception)
            { }

            return null;
        }

        /// <summary>
        /// Reads the current file first so LogDirectory and LocalMsiPath survive the rewrite; if it
        /// cannot be read, a fresh object is written and those two fall back to their defaults. The
        /// folder is created first because File.WriteAllText does not create directories.
        /// </summary>
        public static void SetWorkingDirectory(string path)
        {
            SettingsFile settingsFile = DeserializeSettingsFile() ?? new SettingsFile();
            settingsFile.WorkingDirectory = path;
            string json = JsonSerializer.Serialize(settingsFile);
            if (!Directory.Exists(ProgramDataHomeDir))
                Directory.CreateDirectory(ProgramDataHomeDir);
            File.WriteAllText(SettingsFilePath, json);
        }

        public class SettingsFile
        {
            public string WorkingDirectory { get; set; }
            public string LogDirectory { get; set; }
            public string LocalMsiPath { get; set; }
        }
    }
}
