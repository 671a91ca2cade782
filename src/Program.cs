/*
 * Sets up log4net's basic console logging. If the cloner finds a clone, it cleans it up. Then an
 * update manager is built from AUMConfiguration.conf in the launcher's folder, a progress form is
 * shown, and both are handed to the cloner's updateBootstrap.
 */
using System;
using System.IO;
using System.Reflection;
using log4net.Config;
using org.fentetix.cmcf.aum.bootstrap.cloner;
using org.fentetix.cmcf.aum.dm;
using org.fentetix.cmcf.aum.gui;

namespace org.fentetix.cmcf.aum.bootstrap
{
    /// <summary>
    /// The launcher start: refreshes and self-updates the clone, then hands over to it.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            BasicConfigurator.Configure();
            String bootstrapPath = AppDomain.CurrentDomain.BaseDirectory;
            String executableName = Path.GetFileName(Assembly.GetEntryAssembly().Location);

            BootstrapCloner cloner = new BootstrapCloner(bootstrapPath, executableName);
            if (cloner.cloneExists())
            {
                cloner.cleanUpClone();
            }

            AUM aum = new AUM(bootstrapPath, Path.Combine(bootstrapPath, "AUMConfiguration.conf"));
            // The launcher folder also holds the download save files, so an interrupted download
            // resumes from the same place next run.
            aum.initialize(bootstrapPath);
            AUMDownloaderForm downloaderForm = new AUMDownloaderForm();
            downloaderForm.Show();
            cloner.updateBootstrap(aum, downloaderForm);
        }
    }
}
