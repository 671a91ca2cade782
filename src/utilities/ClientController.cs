using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace org.fentetix.cmcf.aum.utilities
{
    /// <summary>
    /// Watches for running instances of a client executable.
    /// </summary>
    public class ClientController
    {
        private String myExecutablePath;

        public ClientController(String clientDirectory, String clientExecutable)
        {
            myExecutablePath = Path.GetFullPath(Path.Combine(clientDirectory, clientExecutable));
        }

        /**
         * True while a process runs the executable. Mono-hosted processes all have mono as their main
         * module, so their command line is read as well.
         */
        public bool isRunning()
        {
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    String commandLine = "/proc/" + process.Id + "/cmdline";
                    if (File.Exists(commandLine) && File.ReadAllText(commandLine).Split('\0').Contains(myExecutablePath))
                    {
                        return true;
                    }
                    if (process.MainModule.FileName == myExecutablePath)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // The process has gone, or its details cannot be read: it is not ours.
                }
            }
            return false;
        }
    }
}
