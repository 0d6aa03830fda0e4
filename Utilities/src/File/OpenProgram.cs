/*
 * Opens the given path in Notepad through the shell and returns once the process starts, without
 * waiting for it.
 */
using System.Diagnostics;
using System.IO;

namespace Utilities.File
{
    public static class OpenProgram
    {
        public static void StartNotePad(string filePathToOpen)
        {
            Process p = new Process
            {
                StartInfo = {FileName = "notepad.exe",UseShellExecute = true,Arguments = filePathToOpen}
            };
          
            p.Start();
        }
    }
}
