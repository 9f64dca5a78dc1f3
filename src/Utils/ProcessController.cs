using System;
using System.Diagnostics;
using System.IO;

namespace SelneNex.Utils
{
    /// <summary>
    /// ProcessController. Starts a program or a batch file and tells whether it still runs.
    /// </summary>
    public class ProcessController
    {
        private Process _process;

        //Starts the program with its folder as working folder
        public void OpenProcess(string path)
        {
            ProcessStartInfo info = new ProcessStartInfo(path);
            info.WorkingDirectory = Path.GetDirectoryName(path);
            _process = Process.Start(info);
        }

        //Runs the batch file through the system's shell
        public void OpenBatchProcess(string path)
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            ProcessStartInfo info = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh");
            if (windows) info.ArgumentList.Add("/c");
            info.ArgumentList.Add(path);
            info.WorkingDirectory = Path.GetDirectoryName(path);
            _process = Process.Start(info);
        }

        public bool IsOpen()
        {
            return _process != null && !_process.HasExited;
        }
    }
}
