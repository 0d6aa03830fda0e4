/*
 * Runs the built updater as a separate mono process with stub executables placed first on PATH. It
 * checks the exit code, the install log and the restart of a given program; one test calls the
 * Msiexec wrapper directly instead. RunUpdater launches the process and waits for it. FindStubs
 * locates the stubs folder once, storing it in a static field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace BelteTia.Tests
{
    /// <summary>
    /// Starts the built Updater.exe under mono with stubs/ first on PATH, as the README does.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Found by walking up from the build output to the first folder containing stubs/cmd.exe.
        /// </summary>
        private static readonly string Stubs = FindStubs();

        [Fact]
        public void Updater_InstallsThePackageAndRestartsTheProgram()
        {
            var folder = Directory.CreateTempSubdirectory("updater").FullName;
            var package = Path.Combine(folder, "Invoice Setup.msi");
            File.WriteAllText(package, "package");
            var mark = Path.Combine(folder, "restarted");
            var program = Path.Combine(folder, "program.sh");
            // The restarted program is a shell script that only touches the mark file, so the
            // file's existence proves the restart happened.
            File.WriteAllText(program, $"#!/bin/sh\ntouch '{mark}'\n");
            File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // Paths are quoted because the package name contains a space.
            Assert.Equal(0, RunUpdater($"\"{package}\" no-such-process \"{program}\""));

            var log = Assert.Single(Directory.GetFiles(folder, "InvoiceInstallLog_*.log"));
            Assert.Contains($"Package: {package}", File.ReadAllText(log));
            // The package file holds the 7 characters of "package", so the log reports its real
            // byte size.
            Assert.Contains("Size: 7 bytes", File.ReadAllText(log));
            // The restart runs after the updater exits, so the test polls up to 100 × 100 ms,
            // about 10 s.
            for (var i = 0; i < 100 && !File.Exists(mark); i++) Thread.Sleep(100);
            Assert.True(File.Exists(mark));
        }

        [Fact]
        public void Updater_WithoutArgumentsExitsWith1()
        {
            Assert.Equal(1, RunUpdater(""));
        }

        [Fact]
        public void Msiexec_ThrowsForAMissingPackageBeforeStartingAnything()
        {
            // The message must name the missing path.
            var exception = Assert.Throws<ArgumentException>(() => new Updater.Msiexec().Run("/no/such/Setup.msi"));
            Assert.Contains("/no/such/Setup.msi", exception.Message);
        }

        private static int RunUpdater(string arguments)
        {
            // UseShellExecute must be false for the Environment changes below to reach the
            // process.
            var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "Updater.exe")}\" {arguments}") { UseShellExecute = false };
            // Prepending the stubs folder makes its cmd.exe and other stubs win over any real
            // programs of the same name.
            startInfo.Environment["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using var process = Process.Start(startInfo);
            // The 60 s limit makes a hung updater fail the test rather than block it.
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }

        private static string FindStubs()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "cmd.exe")))
                directory = directory.Parent;
            return Path.Combine(directory.FullName, "stubs");
        }
    }
}
