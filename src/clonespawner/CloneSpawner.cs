using System;
using System.Diagnostics;
using System.Threading;

namespace org.fentetix.cmcf.aum.bootstrap.clonespawner
{
    /// <summary>
    /// Waits for the launcher to exit, then starts its clone.
    /// Arguments: the launcher's process id, then the executable to start.
    /// </summary>
    public class CloneSpawner
    {
        private const int WAIT_CHECK_INTERVAL_MS = 100;

        public static void Main(String[] args)
        {
            int processId = int.Parse(args[0]);
            while (isRunning(processId))
            {
                Thread.Sleep(WAIT_CHECK_INTERVAL_MS);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(args[1]);
            startInfo.UseShellExecute = false;
            Process.Start(startInfo);
        }

        /* HasExited is polled because WaitForExit returns at once under Mono for a process that is not our child. */
        private static bool isRunning(int processId)
        {
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                // Already gone.
                return false;
            }
        }
    }
}
