/*
 * Takes a package path, an optional process name to wait on and an optional executable path, then
 * installs and relaunches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            // 第一个参数为安装包路径
            // 第二个参数为要兼容关闭的进程
            // 第三个参数为安装完成后需要重新启动的进程名
            if (args.Length < 1)
            {
                // Without a package path, exit code 1 is set and nothing runs.
                Environment.ExitCode = 1;
                return;
            }

            string installer = args[0];
            string searchProcess = args.Length >= 2 ? args[1] : "";
            string updatedProcess = args.Length >= 3 ? args[2] : "";

            if (!String.IsNullOrEmpty(searchProcess))
                Process.GetProcessesByName(searchProcess).FirstOrDefault()?.WaitForExit(3000);

            // The returned output is discarded; a missing package throws ArgumentException.
            new Msiexec().Run(installer);
            if (String.IsNullOrEmpty(updatedProcess))
                return;
            // The third argument is used as a file path; a relative path resolves against the
            // current directory.
            FileInfo updateFileInfo = new FileInfo(updatedProcess);
            if (updateFileInfo.Exists)
                Process.Start(updateFileInfo.FullName);
        }
    }
}
