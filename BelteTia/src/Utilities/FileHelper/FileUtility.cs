/*
 * Helper that reports a file's size in megabytes.
 */
using System;
using Microsoft.Extensions.Logging;
using System.IO;

namespace BelteTia.Utilities.FileHelper
{
    public static class FileUtility
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.CreateLogger("FileUtility");

        public static double GetFileSizeInMB(FileInfo fi)
        {
            try
            {
                if (fi.Exists)
                    return Math.Round(fi.Length / 1024f / 1024f, 2, MidpointRounding.AwayFromZero);
            }
            catch (Exception e)
            {
                _logger.LogCritical(e, "Error reading database size");
            }

            // A missing file and a read error both give 0.
            return 0;
        }
    }
}
