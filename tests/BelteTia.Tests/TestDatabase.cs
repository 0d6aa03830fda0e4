using System;
using System.IO;
using BelteTia.DataAccess;
using BelteTia.Utilities;
using BelteTia.ViewModels;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BelteTia.Tests
{
    /// <summary>
    /// Tests that use the database share the working directory setting, so they run one after another.
    /// </summary>
    [CollectionDefinition("Database", DisableParallelization = true)]
    public class DatabaseCollection
    {
    }

    internal static class TestDatabase
    {
        /// <summary>
        /// Points the working directory at a new empty folder and migrates it, as the start does.
        /// </summary>
        public static void Create(bool seeded = true)
        {
            var directory = Path.Combine(Path.GetTempPath(), "BelteTia.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            BaseSettings.SetWorkingDirectory(directory);
            using (var db = new ApplicationDbContext())
            {
                db.Database.Migrate();
            }
            if (seeded)
                MainViewModel.EnsureCataloguesInitialized();
        }
    }
}
