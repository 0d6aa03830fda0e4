/*
 * Process-wide logging factory. The static constructor builds one Microsoft.Extensions.Logging
 * factory and wires Serilog into it before Instance is first read. Setup sends debug-level logs to
 * a daily rolling file in the configured log directory and Information-level events to a Seq
 * server. If setup throws, a file-only logger is added instead, so logging still reaches disk.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using System;
using System.IO;

namespace BelteTia.Utilities
{
    public sealed class LoggerFactory
    {
        static readonly ILoggerFactory instance;
        public static ILoggerFactory Instance { get => instance; }

        /// <summary>
        /// Private, so only the static Instance exists.
        /// </summary>
        private LoggerFactory()
        {
        }

        static LoggerFactory()
        {
            instance = new Microsoft.Extensions.Logging.LoggerFactory();
            SetupSerilog();
        }

        private static void SetupSerilog()
        {
            try
            {
                // The directory is created first because the file sink writes into it.
                if (!Directory.Exists(ApplicationSettings.LogDirectoryPath)) Directory.CreateDirectory(ApplicationSettings.LogDirectoryPath);
                var log = new LoggerConfiguration()
                    .Enrich.FromLogContext()
                    .Enrich.WithMachineName()
                    .Enrich.WithProcessId()
                    .MinimumLevel.Debug()
                    .WriteTo.File(Path.Combine(ApplicationSettings.LogDirectoryPath, "Invoice_.log"), 
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", 
                        rollingInterval: Serilog.RollingInterval.Day, 
                        fileSizeLimitBytes: 1073741824)// 1GO
                    .WriteTo.Seq(serverUrl: "https://seq.example",
                    apiKey: "<SEQ_API_KEY>",
                    controlLevelSwitch: new LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information))

                    .CreateLogger();

                Instance.AddSerilog(log);

                log.Information("Hello, {Name}", Environment.UserName);
            }
            catch (Exception ex)
            {
                // Fallback with the same file settings but no Seq sink.
                var log = new LoggerConfiguration()
                   .Enrich.FromLogContext()
                   .Enrich.WithMachineName()
                   .Enrich.WithProcessId()
                   .MinimumLevel.Debug()
                   .WriteTo.File(Path.Combine(ApplicationSettings.LogDirectoryPath, "Invoice_.log"),
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        rollingInterval: Serilog.RollingInterval.Day,
                        fileSizeLimitBytes: 1073741824)// 1GO
                   .CreateLogger();
                Instance.AddSerilog(log);
            }
        }

    }
}
