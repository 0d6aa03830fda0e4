/*
 * Runs an MSI package install through cmd.exe and msiexec and returns, as one string, the
 * tab-indented lines cmd.exe wrote to its redirected standard output. Run clears the shared
 * buffer, builds the start info (which first checks that the package exists), attaches the output
 * handler, then starts the process and blocks until it exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Updater
{
    public class Msiexec
    {
        private readonly StringBuilder _lines = new StringBuilder();

        public String Run(String pahtToMsi)
        {
            // The buffer is reused across calls, so it is cleared here so that each call returns
            // only its own output.
            _lines.Clear();
            using (Process process = new Process()
            {
                StartInfo = CreateStartInfoForExe(pahtToMsi),
                EnableRaisingEvents = true
            })
                {
                process.OutputDataReceived += Process_OutputDataReceived;
                process.Start();
                process.BeginOutputReadLine();
                // The parameterless WaitForExit also waits for asynchronous output reading to
                // reach end of stream, so every line is appended before ToString runs.
                process.WaitForExit();
                return _lines.ToString();
            }
        }

        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // The final event at end of stream carries null Data, which adds a line holding only a
            // tab.
            _lines.AppendLine("\t" + e.Data);
        }

        private ProcessStartInfo CreateStartInfoForExe(String pathToMsi)
        {
            FileInfo file = new FileInfo(pathToMsi);
            // Throws before any process starts.
            if (!file.Exists)
                throw new ArgumentException("Setup package does not exist: " + pathToMsi);

            return new ProcessStartInfo("msiexec")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                FileName = "cmd.exe",
                Arguments =
                        String.Format(
                            "/c start /wait msiexec.exe /norestart /qr /l*v InvoiceInstallLog_{0:yyyyMMdd-HHmmss}.log /i \"{1}\"",
                            DateTime.Now, pathToMsi),
                CreateNoWindow = true,
                WorkingDirectory = file.DirectoryName,
                WindowStyle = ProcessWindowStyle.Hidden
            };
        }
    }
}
