/*
 * Updates a launcher ("bootstrap") by running a second updater instance from a "clone"
 * subdirectory beneath it. updateBootstrap writes a dedicated configuration into that directory,
 * pointing at the bootstrap's manifest URLs and at its update and staging directories plus a
 * "_bootstrap" subfolder. It then builds a fresh AUM on that configuration, checks for an update
 * and downloads. When the download is ready, it copies the bootstrap's files into the clone,
 * starts clonespawner with the current process id and the clone executable, and ends the process.
 * cleanUpClone empties the clone directory but keeps its download save files, and cloneExists
 * reports whether the clone executable is on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using org.fentetix.cmcf.aum.utilities;
using org.fentetix.cmcf.aum.gui;
using log4net;
using org.fentetix.cmcf.aum.dm;
using org.fentetix.cmcf.bdtm.utilities;
using org.fentetix.cmcf.bdtm.manifest;

namespace org.fentetix.cmcf.aum.bootstrap.cloner
{
    public class BootstrapCloner
    {
        /// <summary>
        /// Name of a file in the bootstrap directory that cloneBootstrap copies into the clone
        /// under the executable's own ".config" name, so the clone runs with that application
        /// configuration instead of the bootstrap's.
        /// </summary>
        private const string clonedBootstrapConfigResourceName = "clonedBootstrap.exe.config";
        /* The name of the executable responsible for unloading the clone copy off of disk, and starting it. */
        private const string cloneSpawnerName = "clonespawner.exe";
        /// <summary>
        /// Subfolder appended to both the update and staging directories of the clone's
        /// configuration, so the self-update downloads stay apart from the main application's
        /// downloads in the same directories.
        /// </summary>
        public readonly String CLONE_DOWNLOADS_SUBDIRECTORY = "_bootstrap";

        private static readonly ILog myLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string BOOTSTRAP_SELF_UPDATE_CONFIG = "Bootstrap Self Update";

        /// <summary>
        /// Upper bound, in milliseconds, on how long waitForExistingCloneToExit keeps polling a
        /// running clone before it goes ahead anyway.
        /// </summary>
        private const int CLONE_MAX_TERMINATE_WAIT_LENGTH_MS = 15000;
        /// <summary>
        /// 15000 / 30 = 500 ms between checks.
        /// </summary>
        private const int CLONE_WAIT_CHECK_INTERVAL_MS = CLONE_MAX_TERMINATE_WAIT_LENGTH_MS / CLONE_MAX_WAIT_CYCLES;
        /// <summary>
        /// Declared after the constant that divides by it; C# constants may refer to each other in
        /// any order as long as there is no cycle.
        /// </summary>
        private const int CLONE_MAX_WAIT_CYCLES = 30;

        /* The directory in which the bootstrap resides. */
        private String myBootstrapPath = null;

        /* The directory in which the clone will reside. */
        private String myClonePath = null;

        /* The executable name for the bootstrap, and therefore the clone. */
        private String myExecutableFileName = null;

        /// <summary>
        /// Derived from the executable name in the constructor, for example "boot.exe" gives
        /// "boot.exe.config", the name .NET looks for as an executable's configuration file.
        /// </summary>
        private String myConfigFileName = null;

        /* A filesystem directory that contains the bootstrap. */
        public BootstrapCloner(String bootstrapPath, String executableName)
        {
            // Every other path in the class is built from these two values, and neither is checked
            // for null or existence here.
            myBootstrapPath = bootstrapPath;
            myExecutableFileName = executableName;
            myConfigFileName = executableName + ".config";
        }

        /* The path leading to the clone of the bootstrap. */
        private String ClonePath
        {
            get
            {
                if (myClonePath == null)
                {
                    // Computed once on first use and then cached, e.g. bootstrap path "C:\app"
                    // gives "C:\app\clone"; the clone therefore always sits one level below the
                    // bootstrap, which copyCloneConfigToDestination relies on for its ".."
                    // prefixes.
                    myClonePath = Path.Combine(myBootstrapPath, "clone");
                }

                return myClonePath;
            }
        }

        /**
         * Updates the bootstrap.
         */
        public void updateBootstrap(IAUMInterface aumManager, AUMDownloaderForm downloaderForm)
        {
            // The directory must exist before the configuration file is saved into it just below.
            myLog.Debug("Checking for clone directory and making directory if not present.");
            if (!Directory.Exists(ClonePath))
            {
                Directory.CreateDirectory(ClonePath);
            }

            // The clone's AUM reads this file instead of the bootstrap's configuration, so the
            // check below targets the bootstrap's own update URLs.
            String clonedAUMConfigFileName = Path.Combine(ClonePath, "AUMConfiguration.conf");
            copyCloneConfigToDestination(aumManager, clonedAUMConfigFileName);

            /* Copy the connect config file to the clone - executor deletes after upgrade, so, this is needed for first time profiles. */
            String connectionConfig = Path.Combine(myBootstrapPath, "connectionConfig.conf");
            String clonedConnectionConfig = Path.Combine(ClonePath, "connectionConfig.conf");
            // An existing copy in the clone is kept rather than overwritten.
            if (File.Exists(connectionConfig) && !File.Exists(clonedConnectionConfig))
            {
                myLog.Debug("Copying connectionConfig.conf to clone directory...");
                File.Copy(connectionConfig, clonedConnectionConfig);
            }

            /* We use a completely new AUM (copy of the bootstrap) to check for an update and do the cloning. */
            IAUMInterface selfUpdatingAUMInterface = new AUM(ClonePath, clonedAUMConfigFileName);
            downloaderForm.registerManager(selfUpdatingAUMInterface, true);
            selfUpdatingAUMInterface.initialize(ClonePath);
            selfUpdatingAUMInterface.reportGeneralUpdateMessage("Checking for bootstrap update...");
            AUMUpdateStatus updateStatus = selfUpdatingAUMInterface.checkForUpdateWithStatus();

            // The download is attempted for either outcome of a performed check; with no check
            // performed, control goes straight to downloadStaging below.
            if (updateStatus != AUMUpdateStatus.UPDATE_CHECK_NOT_PERFORMED)
            {
                selfUpdatingAUMInterface.downloadUpdate();
                // Because && binds tighter than ||, this reads as (update available and all
                // downloads completed) or no update at all. An available update whose download is
                // still incomplete falls through to the staging download instead of cloning.
                if (updateStatus == AUMUpdateStatus.UPDATE_AVAILABLE && selfUpdatingAUMInterface.CompletedCurrentDownloads
                    || updateStatus == AUMUpdateStatus.NO_UPDATE_AVAILABLE)
                {
                    // Order matters: the downloads are applied first so the bootstrap directory
                    // holds the new files, then those files are copied into the clone, and the
                    // spawner is started last so it gets a complete clone.
                    selfUpdatingAUMInterface.foregroundCurrentDownloads();
                    cloneBootstrap(aumManager);
                    String clonedBootstrapExecutable = Path.Combine(ClonePath, myExecutableFileName);
                    // The spawner is looked up in the bootstrap directory, not in the clone.
                    callApplicationSpawner(myBootstrapPath, clonedBootstrapExecutable);
                    selfUpdatingAUMInterface.unregisterDeploymentListener(downloaderForm);
                    selfUpdatingAUMInterface.unregisterDownloadListener(downloaderForm);
                    selfUpdatingAUMInterface.unregisterUpdateListener(downloaderForm);
                    // Ends this process right after the spawner has been started, so the code
                    // below runs only when no clone was launched.
                    Environment.Exit(0);
                }
            }

            // Reached when no update check was performed or the update download did not complete;
            // the instance is then detached from the form and disposed.
            selfUpdatingAUMInterface.downloadStaging();
            downloaderForm.unregisterManager(selfUpdatingAUMInterface);
            selfUpdatingAUMInterface.Dispose();
        }

        /// <summary>
        /// Rebuilds the clone's AUM configuration from scratch on each call: any existing file is
        /// deleted first, and a single named configuration is added and selected.
        /// </summary>
        private void copyCloneConfigToDestination(IAUMInterface aumManager, string clonedAUMConfigPath)
        {
            myLog.Debug("Creating new AUMConfiguration.conf in clone directory...");
            FileUtilities.deleteFileAggressive(clonedAUMConfigPath);

            AUMConfiguration clonedConfig = new AUMConfiguration(clonedAUMConfigPath);
            clonedConfig.AddConfiguration(new AUMUrlConfiguration(BOOTSTRAP_SELF_UPDATE_CONFIG));
            clonedConfig.SetCurrentConfiguration(BOOTSTRAP_SELF_UPDATE_CONFIG);

            myLog.Debug("Modifying clone AUMConfiguration with existing bootstrap update and staging directories...");
            if (!Path.IsPathRooted(aumManager.ConfigFile.UpdateDirectory))
            {
                clonedConfig.UpdateDirectory = Path.Combine("..", aumManager.ConfigFile.UpdateDirectory);
            }
            else
            {
                clonedConfig.UpdateDirectory = aumManager.ConfigFile.UpdateDirectory;
            }

            if (!Path.IsPathRooted(aumManager.ConfigFile.StagingDirectory))
            {
                clonedConfig.StagingDirectory = Path.Combine("..", aumManager.ConfigFile.StagingDirectory);
            }
            else
            {
                clonedConfig.StagingDirectory = aumManager.ConfigFile.StagingDirectory;
            }

            clonedConfig.UpdateDirectory = Path.Combine(clonedConfig.UpdateDirectory, CLONE_DOWNLOADS_SUBDIRECTORY);
            clonedConfig.StagingDirectory = Path.Combine(clonedConfig.StagingDirectory, CLONE_DOWNLOADS_SUBDIRECTORY);
            // "." is the working directory, the launcher's folder, so the self-update installs
            // there and is then cloned.
            clonedConfig.ClientApplicationRoot = ".";

            // The clone fetches the bootstrap's manifests and version rather than the main
            // application's, while the timeout is carried over from the bootstrap's selected
            // configuration.
            clonedConfig.SelectedConfiguration.MetaManifestURL = aumManager.ConfigFile.BootstrapMetaManifestURL;
            clonedConfig.SelectedConfiguration.ManifestURL = aumManager.ConfigFile.BootstrapManifestURL;
            clonedConfig.SelectedConfiguration.VersionURL = aumManager.ConfigFile.BootstrapVersionURL;
            clonedConfig.SelectedConfiguration.TimeoutIntervalInMS = aumManager.ConfigFile.SelectedConfiguration.TimeoutIntervalInMS;

            myLog.Debug("Saving modified clone AUMConfiguration...");
            clonedConfig.save();
        }

        /**
         * Clones the bootstrap into the clone directory.
         */
        private void cloneBootstrap(IAUMInterface aumManager)
        {
            /* Load the bootstrap's manifest. */
            String bootstrapManifest = Path.Combine(myBootstrapPath, AUMConstants.INSTALLED_MANIFEST_FILENAME);
            Manifest manifest = null;
            myLog.Debug("Loading bootstrap's manifest.");
            try
            {
                
                manifest = SignedManifestManager.loadLocalManifest(bootstrapManifest);
            }
            catch (Exception e)
            {
                myLog.Error("Failed to load bootstrap's manifest in preperation for bootstrap check for updates." + System.Environment.NewLine + e.Message);
                myLog.Debug(e);
                myLog.Error("Creating fake manifest from existing directory contents.");
                manifest = new Manifest();
                DirectoryInfo dirInfo = new DirectoryInfo(myBootstrapPath);
                foreach (FileInfo file in dirInfo.GetFiles())
                {
                    bool overwrite = true;
                    // Extensions are lowercased, so ".CONF" and ".Config" also match; such entries
                    // are recorded with overwrite set to false and all others with true.
                    if (file.Extension.ToLower() == ".conf"
                        || file.Extension.ToLower() == ".config")
                    {
                        overwrite = false;
                    }
                    FileEntry fakeFileEntry = new FileEntry(file.Name, "", 0, "", "", -1, false, overwrite);
                    manifest.UpdateList.Files.Add(fakeFileEntry);
                    myLog.Debug(" Added fake entry for file " + fakeFileEntry.Name + ", ovewrite = " + fakeFileEntry.Overwrite);
                }
            }

            long newVersionByteCount = 0;

            /* Round 1 - Determine the amount of space needed. */
            myLog.Debug("Cloning bootstrap:");
            myLog.Debug("Checking disk space...");
            // Files listed in the manifest but missing from the bootstrap directory are logged and
            // skipped, so they add nothing to the byte count.
            foreach (FileEntry fileEntry in manifest.UpdateList.Files)
            {
                String existingFile = Path.Combine(myBootstrapPath, fileEntry.finalName());
                if (!File.Exists(existingFile))
                {
                    myLog.Warn("File missing from bootstrap installation: " + existingFile + ".");
                    continue;
                }
                FileInfo fileInfo = new FileInfo(existingFile);
                newVersionByteCount += fileInfo.Length;
            }

            /* Round 2 - Check if there is enough available disk space to finish the job. */
            long totalDiskSpace = 0;
            long freeDiskSpace = 0;
            long usedDiskSpace = 0;
            // Free space is measured on the bootstrap's drive, which also holds the clone
            // directory, since that sits beneath the bootstrap path.
            FileUtilities.getFreeDiskSpace(myBootstrapPath, ref freeDiskSpace, ref totalDiskSpace, ref usedDiskSpace);
            // Equality also fails, e.g. 10 MB needed with exactly 10 MB free throws. The sum
            // counts full file sizes even where a clone copy already exists and will be
            // overwritten.
            if (freeDiskSpace <= newVersionByteCount)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(myBootstrapPath);
                String driveLetter = dirInfo.Root.ToString();
                throw new DestinationDriveOutOfSpaceException("Not enough space on drive " + driveLetter + " for cloned bootstrap (" + StringFormatting.formatSize(newVersionByteCount) + " bytes required, " + StringFormatting.formatSize(freeDiskSpace) + " free).");
            }

            /* Round 3 - We have enough space, start doing the files by copying. */
            myLog.Debug("Disk space okay.");
            myLog.Debug("Checking for clone directory and making directory if not present.");
            // Checked again because cleanUpClone or outside deletion may have removed the
            // directory since updateBootstrap created it.
            if (!Directory.Exists(ClonePath))
            {
                Directory.CreateDirectory(ClonePath);
            }

            /* We wait until any existing instances are closed for the safety of a re-cloning. Otherwise, hanging files
             * will be left after the clone process. */
            myLog.Debug("Checking for any running instances of bootstrap clone.");
            String bootstrapClonePath = Path.Combine(ClonePath, myExecutableFileName);
            // Blocks for up to the wait limit before copying, since files of a running clone could
            // not be replaced.
            waitForExistingCloneToExit(bootstrapClonePath);

            foreach (FileEntry fileEntry in manifest.UpdateList.Files)
            {
                String bootstrapPathToFile = Path.Combine(myBootstrapPath, fileEntry.finalName());
                // Manifest names may include subfolders, so the parent directory in the clone is
                // created before each copy; existing clone files are overwritten.
                String clonePathToFile = Path.Combine(ClonePath, fileEntry.finalName());
                if (File.Exists(bootstrapPathToFile))
                {
                    String cloneSubDir = Path.GetDirectoryName(clonePathToFile);
                    if (!Directory.Exists(cloneSubDir))
                    {
                        Directory.CreateDirectory(cloneSubDir);
                    }
                    File.Copy(bootstrapPathToFile, clonePathToFile, true);
                    myLog.Debug("Copying bootstrap file " + fileEntry.Name + " to clone directory.");
                }
            }

            myLog.Debug("Copy bootstrap.exe.config for clone...");
            String clonedBootstrapConfigPath = Path.Combine(ClonePath, myConfigFileName);
            // The old copy is removed first because File.Copy without the overwrite flag throws if
            // the target exists.
            FileUtilities.deleteFileAggressive(clonedBootstrapConfigPath);
            // Throws if the source file is missing from the bootstrap directory, which stops the
            // update before the spawner is called.
            File.Copy(Path.Combine(myBootstrapPath, clonedBootstrapConfigResourceName), clonedBootstrapConfigPath);

            /* Copy AUM config into the clone. */
            String clonedAUMConfigFileName = Path.Combine(ClonePath, "AUMConfiguration.conf");
            // Written again after the copy loop, since that loop overwrites any
            // AUMConfiguration.conf listed in the bootstrap's manifest with the bootstrap's own
            // configuration.
            copyCloneConfigToDestination(aumManager, clonedAUMConfigFileName);

            /* Copy the connect config file to the clone - executor deletes after upgrade, so, this is needed for first time profiles. */
            String connectionConfig = Path.Combine(myBootstrapPath, "connectionConfig.conf");
            String clonedConnectionConfig = Path.Combine(ClonePath, "connectionConfig.conf");
            // Copies only when the manifest did not already bring the file over.
            if (File.Exists(connectionConfig) && !File.Exists(clonedConnectionConfig))
            {
                myLog.Debug("Doing failover copy of connectionConfig.conf - it is probably missing from the manifest.");
                File.Copy(connectionConfig, clonedConnectionConfig);
            }

            myLog.Debug("Completed cloning process.");
        }

        /**
         * Waits for the executable in the given directory to finish.
         * 
         * This is meant only for turning off instances of the clone/bootstrap.
         */
        private void waitForExistingCloneToExit(String clientAppExecutable)
        {
            // A missing executable means no wait at all. Otherwise the controller is polled up to
            // CLONE_MAX_WAIT_CYCLES times, sleeping CLONE_WAIT_CHECK_INTERVAL_MS between checks.
            if (File.Exists(clientAppExecutable))
            {
                String clientDir = Path.GetDirectoryName(clientAppExecutable);
                ClientController controller = new ClientController(clientDir, clientAppExecutable);
                int i = 0;
                // The loop stops early as soon as the controller reports nothing running, so at
                // most about 15 seconds pass.
                while(i < CLONE_MAX_WAIT_CYCLES && controller.isRunning()) {
                    myLog.Debug("Found client running... waiting.");
                    System.Threading.Thread.Sleep(CLONE_WAIT_CHECK_INTERVAL_MS);
                    i++;
                }
                // isRunning is asked once more after the loop to choose the log message; i still
                // at 0 means the first check already found nothing running.
                if(controller.isRunning()) {
                    myLog.Debug("Gave up waiting for instances to exit.");
                } else if(i == 0) {
                    myLog.Debug("No instances found");
                } else {
                    myLog.Debug("All instances exited.");
                }
            } else {
                myLog.Debug("No clone executable in existance.");
            }
        }

        /**
         * Loads and executes the clonespawner.
         */
        public static void callApplicationSpawner(String spawnerDirectory, String applicationExecutable)
        {
            // Fails fast with a plain Exception if the spawner is absent, before any process is
            // started.
            String spawnerPath = Path.Combine(spawnerDirectory, cloneSpawnerName);
            FileInfo spawnerFile = new FileInfo(spawnerPath);
            if (!spawnerFile.Exists)
            {
                throw new Exception("Application spawner could not be found at " + spawnerPath + ".");
            }

            try
            {
                ProcessStartInfo createProcess = new ProcessStartInfo(spawnerPath);
                createProcess.WorkingDirectory = spawnerFile.DirectoryName;
                // Passes the current process id followed by the quoted clone path, e.g. 4312
                // "C:\app\clone\boot.exe"; the quotes keep a path containing spaces as a single
                // argument.
                createProcess.Arguments = string.Format("{0} \"{1}\"", Process.GetCurrentProcess().Id, applicationExecutable);
                createProcess.CreateNoWindow = true;
                // With UseShellExecute off, the executable is started directly and CreateNoWindow
                // can take effect.
                createProcess.UseShellExecute = false;
                Process.Start(createProcess);
                myLog.Debug("Started clonespawner executable with arguments: " + createProcess.Arguments);
            }
            catch (Exception e)
            {
                // Any start failure is rethrown as a new Exception whose message carries the
                // original exception's type name and message.
                throw new Exception("Application spawner " + spawnerPath + " could not be started." + System.Environment.NewLine + e.GetType().Name + ": "+ e.Message);
            }
        }

        /**
         * Decontaminates the clone by deleting everything, and copying in safe, stale versions of cache files to enable proper self-update download.
         */
        public void cleanUpClone()
        {
            // Every failure inside is caught and logged, so callers never see an exception from
            // this method.
            try
            {
                myLog.Debug("Cleaning up clone directory.");

                myLog.Debug("Checking for any running instances of bootstrap clone.");
                String bootstrapClonePath = Path.Combine(ClonePath, myExecutableFileName);
                // Waits for a running clone first, since its files could not be deleted while it
                // runs.
                waitForExistingCloneToExit(bootstrapClonePath);

                if (Directory.Exists(ClonePath))
                {
                    // The two download save files are moved out to the bootstrap directory with a
                    // ".bk" suffix, the clone directory is wiped and recreated, and the files are
                    // moved back.
                    String updateDownloadsPath = Path.Combine(ClonePath, AUM.DEFAULT_UPDATE_DOWNLOADS_SAVEFILE);
                    String updateDownloadsBackupPath = Path.Combine(myBootstrapPath, AUM.DEFAULT_UPDATE_DOWNLOADS_SAVEFILE + ".bk");
                    String stagingDownloadsPath = Path.Combine(ClonePath, AUM.DEFAULT_STAGING_DOWNLOADS_SAVEFILE);
                    String stagingDownloadsBackupPath = Path.Combine(myBootstrapPath, AUM.DEFAULT_STAGING_DOWNLOADS_SAVEFILE + ".bk");
                    try
                    {
                        if (File.Exists(updateDownloadsPath))
                        {
                            myLog.Debug("Checking for existing updates downloads store backup " + updateDownloadsBackupPath);
                            // An older backup is deleted first because File.Move throws when the
                            // target already exists.
                            if (File.Exists(updateDownloadsBackupPath))
                            {
                                myLog.Debug("Deleting existing backup.");
                                FileUtilities.deleteAggressive(updateDownloadsBackupPath);
                            }
                            File.Move(updateDownloadsPath, updateDownloadsBackupPath);
                        }
                        if (File.Exists(stagingDownloadsPath))
                        {
                            myLog.Debug("Checking for existing staging downloads store backup " + stagingDownloadsBackupPath);
                            if (File.Exists(stagingDownloadsBackupPath))
                            {
                                myLog.Debug("Deleting existing backup.");
                                FileUtilities.deleteAggressive(stagingDownloadsBackupPath);
                            }
                            myLog.Debug("Moving active downloads file " + stagingDownloadsPath + " to " + stagingDownloadsBackupPath);
                            File.Move(stagingDownloadsPath, stagingDownloadsBackupPath);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed backup is only logged; the clone directory is still deleted
                        // below, so the save files may then be lost.
                        myLog.Warn("Exception on backing up clone's active downloads.", e);
                    }

                    // Deletes the clone directory and everything in it, then recreates it empty
                    // for the restore below.
                    FileUtilities.deleteAggressive(ClonePath);
                    Directory.CreateDirectory(ClonePath);

                    // Any ".bk" file present is restored, including one left by an earlier run
                    // even if the clone had no save file this time.
                    if (File.Exists(updateDownloadsBackupPath))
                    {
                        File.Move(updateDownloadsBackupPath, updateDownloadsPath);
                    }
                    if (File.Exists(stagingDownloadsBackupPath))
                    {
                        File.Move(stagingDownloadsBackupPath, stagingDownloadsPath);
                    }
                }
            }
            catch (Exception e)
            {
                myLog.Error("Failed to finish cleaning up spawner.", e);
            }
        }

        /**
         * Checks the disk for existance of the bootstrap clone.
         */
        public bool cloneExists()
        {
            myLog.Debug("Checking for existance of bootstrap clone.");
            String bootstrapClonePath = Path.Combine(ClonePath, myExecutableFileName);
            // Only the clone executable is checked; other clone files are not considered.
            if (File.Exists(bootstrapClonePath))
            {
                return true;
            }
            return false;
        }
    }
}
