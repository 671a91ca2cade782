/*
 * A small window that listens to an update manager. It shows the latest message in a label and
 * file progress in a bar. display repaints and pumps pending window messages after each change, so
 * the window stays current while the update blocks its thread.
 */
using System;
using System.Windows.Forms;
using org.fentetix.cmcf.aum.dm;

namespace org.fentetix.cmcf.aum.gui
{
    /// <summary>
    /// Shows an update manager's messages and download progress. The update runs on the UI thread, so
    /// each callback repaints the form and lets it handle its events.
    /// </summary>
    public class AUMDownloaderForm : Form, IAUMUpdateListener, IAUMDownloadListener, IAUMDeploymentListener
    {
        private Label myMessageLabel = new Label();
        private ProgressBar myProgressBar = new ProgressBar();

        public AUMDownloaderForm()
        {
            Text = "Updating";
            ClientSize = new System.Drawing.Size(400, 70);
            myMessageLabel.SetBounds(10, 10, 380, 20);
            myProgressBar.SetBounds(10, 38, 380, 20);
            Controls.Add(myMessageLabel);
            Controls.Add(myProgressBar);
        }

        /// <summary>
        /// Update and deployment events are always received; download progress only when
        /// showProgress is true.
        /// </summary>
        public void registerManager(IAUMInterface manager, bool showProgress)
        {
            manager.registerUpdateListener(this);
            manager.registerDeploymentListener(this);
            if (showProgress)
            {
                manager.registerDownloadListener(this);
            }
        }

        public void unregisterManager(IAUMInterface manager)
        {
            manager.unregisterUpdateListener(this);
            manager.unregisterDeploymentListener(this);
            // All three are removed regardless of how it was registered, since removing an absent
            // listener does nothing.
            manager.unregisterDownloadListener(this);
        }

        public void updateMessage(String message)
        {
            display(message);
        }

        public void downloadProgress(String fileName, int completedFiles, int totalFiles)
        {
            // Maximum is set before Value because ProgressBar throws when Value exceeds Maximum;
            // with the default 100, setting 120 of 150 the other way round would fail.
            myProgressBar.Maximum = totalFiles;
            myProgressBar.Value = completedFiles;
            display("Downloaded " + fileName + " (" + completedFiles + " of " + totalFiles + ")");
        }

        public void fileDeployed(String fileName)
        {
            display("Installed " + fileName);
        }

        private void display(String message)
        {
            myMessageLabel.Text = message;
            Refresh();
            // DoEvents lets the form handle clicks and moves queued during the update.
            Application.DoEvents();
        }
    }
}
