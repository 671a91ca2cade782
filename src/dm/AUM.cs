/*
 * Checks for, downloads and installs releases described by XML manifests. checkForUpdateWithStatus
 * compares the version text at the selected configuration's version URL with the installed
 * manifest's Version, and stores the outcome in myUpdateStatus. downloadUpdate acts only on
 * UPDATE_AVAILABLE: it fetches the manifest and each file still missing into the update directory,
 * recording progress in a save file. foregroundCurrentDownloads copies a fully arrived update into
 * the client root, and then makes its manifest the installed one. initialize must come before any
 * download or install, because the save file paths are built from its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using log4net;
using org.fentetix.cmcf.aum.utilities;
using org.fentetix.cmcf.bdtm.manifest;

namespace org.fentetix.cmcf.aum.dm
{
    /// <summary>
    /// The update manager. Checks the selected configuration's version URL against the installed
    /// manifest, downloads the release its manifest lists, and installs it into the client
    /// application root.
    /// </summary>
    public class AUM : IAUMInterface
    {
        /* The save files list, after the version being downloaded, each file already downloaded. */
        public const String DEFAULT_UPDATE_DOWNLOADS_SAVEFILE = "updateDownloads.dat";
        /// <summary>
        /// This is kept apart from the update save file, so staging and update progress never
        /// overwrite each other; both live in the folder given to initialize.
        /// </summary>
        public const String DEFAULT_STAGING_DOWNLOADS_SAVEFILE = "stagingDownloads.dat";

        /* The name a downloaded manifest is kept under in the update or staging directory. */
        private const String DOWNLOADED_MANIFEST_FILENAME = "download.manifest";

        private static readonly ILog myLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /* Relative update and staging directories resolve against this. */
        private String myAumPath;
        /// <summary>
        /// Null until initialize sets it.
        /// </summary>
        private String mySaveFileDirectory;
        /// <summary>
        /// Starting at not performed means downloadUpdate does nothing until a check has found an
        /// update.
        /// </summary>
        private AUMUpdateStatus myUpdateStatus = AUMUpdateStatus.UPDATE_CHECK_NOT_PERFORMED;

        /* The update being downloaded, and the names of its files that have arrived. */
        private Manifest myCurrentManifest = null;
        /// <summary>
        /// Null until downloadUpdate runs; it is replaced on every call through download's out
        /// parameter.
        /// </summary>
        private List<String> myCurrentDownloads = null;

        /// <summary>
        /// Callbacks run in registration order, synchronously on the thread that drives the update.
        /// </summary>
        private List<IAUMUpdateListener> myUpdateListeners = new List<IAUMUpdateListener>();
        private List<IAUMDownloadListener> myDownloadListeners = new List<IAUMDownloadListener>();
        private List<IAUMDeploymentListener> myDeploymentListeners = new List<IAUMDeploymentListener>();

        /// <summary>
        /// The configuration file is read at once; a missing file gives empty settings and no URL
        /// configurations.
        /// </summary>
        public AUM(String aumPath, String configFileName)
        {
            myAumPath = aumPath;
            ConfigFile = new AUMConfiguration(configFileName);
        }

        public AUMConfiguration ConfigFile { get; private set; }

        private String UpdateDirectory
        {
            // Path.Combine returns the second part unchanged when it is absolute, so an absolute
            // UpdateDirectory ignores myAumPath; for example, "/opt/l" with "updates" gives
            // "/opt/l/updates".
            get { return Path.Combine(myAumPath, ConfigFile.UpdateDirectory); }
        }

        public bool CompletedCurrentDownloads
        {
            // False while no manifest is held, which covers a failed manifest fetch and an update
            // already installed. A manifest with no files counts as complete, since All is true on
            // an empty list.
            get { return myCurrentManifest != null && myCurrentManifest.UpdateList.Files.All(entry => myCurrentDownloads.Contains(entry.Name)); }
        }

        public void initialize(String saveFileDirectory)
        {
            mySaveFileDirectory = saveFileDirectory;
        }

        public void reportGeneralUpdateMessage(String message)
        {
            // Each message is logged at info level, then passed to every update listener.
            myLog.Info(message);
            foreach (IAUMUpdateListener listener in myUpdateListeners)
            {
                listener.updateMessage(message);
            }
        }

        public AUMUpdateStatus checkForUpdateWithStatus()
        {
            // The status is reset first, so an empty URL or a failed check reports not performed
            // instead of a stale earlier result.
            myUpdateStatus = AUMUpdateStatus.UPDATE_CHECK_NOT_PERFORMED;
            String versionURL = ConfigFile.SelectedConfiguration.VersionURL;
            if (!String.IsNullOrEmpty(versionURL))
            {
                try
                {
                    String version;
                    using (WebResponse response = request(versionURL))
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // Trimming makes a trailing newline harmless: "5\n" compares equal to the
                        // manifest version "5".
                        version = reader.ReadToEnd().Trim();
                    }
                    String installedManifest = Path.Combine(ConfigFile.ClientApplicationRoot, AUMConstants.INSTALLED_MANIFEST_FILENAME);
                    // Only an exact string match counts as installed: any other version, older or
                    // newer, is an update, and so is a missing installed manifest. An unreadable
                    // manifest throws into the catch below.
                    bool installed = File.Exists(installedManifest) && SignedManifestManager.loadLocalManifest(installedManifest).Version == version;
                    myUpdateStatus = installed ? AUMUpdateStatus.NO_UPDATE_AVAILABLE : AUMUpdateStatus.UPDATE_AVAILABLE;
                }
                catch (Exception e)
                {
                    // Network errors, timeouts and bad manifests all end here, and the status
                    // stays not performed.
                    myLog.Warn("Could not check " + versionURL + " for an update.", e);
                }
            }
            // The outcome is reported every time, including when no version URL is set.
            reportGeneralUpdateMessage("Update check: " + myUpdateStatus);
            return myUpdateStatus;
        }

        /**
         * Downloads the update found by checkForUpdateWithStatus into the update directory.
         */
        public void downloadUpdate()
        {
            if (myUpdateStatus == AUMUpdateStatus.UPDATE_AVAILABLE)
            {
                // If the manifest cannot be fetched, download returns null, and the foreground
                // step then does nothing.
                myCurrentManifest = download(ConfigFile.SelectedConfiguration.ManifestURL, UpdateDirectory, DEFAULT_UPDATE_DOWNLOADS_SAVEFILE, out myCurrentDownloads);
            }
        }

        /**
         * Installs a completed update: each file replaces its namesake in the client application root.
         */
        public void foregroundCurrentDownloads()
        {
            // An incomplete update installs nothing; its downloaded files stay for the next
            // downloadUpdate to resume.
            if (!CompletedCurrentDownloads)
            {
                return;
            }

            String clientRoot = ConfigFile.ClientApplicationRoot;
            foreach (FileEntry entry in myCurrentManifest.UpdateList.Files)
            {
                // finalName switches both separators to the local one; for example, "bin/a.dll"
                // becomes "bin\a.dll" on Windows.
                String installedFile = Path.Combine(clientRoot, entry.finalName());
                // Going through the full path ensures a folder name is found even for a relative
                // root, and nested entries get their subfolders.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(installedFile)));
                // The old file is removed first, because File.Copy without overwrite throws when
                // the target exists; this also clears a read-only flag that could block the
                // replacement.
                FileUtilities.deleteFileAggressive(installedFile);
                File.Copy(Path.Combine(UpdateDirectory, entry.finalName()), installedFile);
                foreach (IAUMDeploymentListener listener in myDeploymentListeners)
                {
                    listener.fileDeployed(entry.Name);
                }
            }
            // The installed manifest is written last. If an earlier copy throws, the old version
            // stays recorded, and the next check reports the update again.
            File.Copy(Path.Combine(UpdateDirectory, DOWNLOADED_MANIFEST_FILENAME), Path.Combine(clientRoot, AUMConstants.INSTALLED_MANIFEST_FILENAME), true);
            // The progress record is dropped once the files are installed.
            FileUtilities.deleteFileAggressive(Path.Combine(mySaveFileDirectory, DEFAULT_UPDATE_DOWNLOADS_SAVEFILE));
            // Clearing the manifest makes CompletedCurrentDownloads false, so a repeated call
            // installs nothing twice.
            myCurrentManifest = null;
        }

        /**
         * Downloads the release of the meta manifest into the staging directory, without installing it.
         */
        public void downloadStaging()
        {
            // Staging does not look at the update status, so it runs without a prior check.
            String metaManifestURL = ConfigFile.SelectedConfiguration.MetaManifestURL;
            if (!String.IsNullOrEmpty(metaManifestURL))
            {
                // The manifest and file list are discarded, so nothing staged is tracked for
                // installation.
                download(metaManifestURL, Path.Combine(myAumPath, ConfigFile.StagingDirectory), DEFAULT_STAGING_DOWNLOADS_SAVEFILE, out _);
            }
        }

        /**
         * Fetches the manifest and then each of its files that the save file does not list for the same
         * version. A file that fails is left for next time. Returns null when the manifest cannot be had.
         */
        private Manifest download(String manifestURL, String directory, String saveFileName, out List<String> downloaded)
        {
            // The list is assigned before anything can fail, so on a null return the caller gets
            // an empty list, not a stale one.
            downloaded = new List<String>();
            Manifest manifest;
            try
            {
                // The manifest is kept beside the files under a fixed name; the foreground step
                // copies it from there.
                String manifestPath = Path.Combine(directory, DOWNLOADED_MANIFEST_FILENAME);
                fetch(manifestURL, manifestPath);
                manifest = SignedManifestManager.loadLocalManifest(manifestPath);
            }
            catch (Exception e)
            {
                myLog.Error("Could not download the manifest " + manifestURL + ".", e);
                // Returning here leaves the save file untouched.
                return null;
            }

            String saveFile = Path.Combine(mySaveFileDirectory, saveFileName);
            if (File.Exists(saveFile))
            {
                String[] saved = File.ReadAllLines(saveFile);
                // The save file's first line is the version and each later line a finished file
                // name. Its names are reused only for the same version: "5","a.txt" against
                // manifest 5 skips a.txt, while "4","a.txt" starts over.
                if (saved.Length > 0 && saved[0] == manifest.Version)
                {
                    downloaded.AddRange(saved.Skip(1));
                }
            }
            // The file is rewritten at once, so a version change discards the old list even if no
            // file arrives.
            File.WriteAllLines(saveFile, new String[] { manifest.Version }.Concat(downloaded));

            foreach (FileEntry entry in manifest.UpdateList.Files)
            {
                // A listed name is trusted without looking for the file on disk.
                if (downloaded.Contains(entry.Name))
                {
                    continue;
                }
                try
                {
                    fetch(new Uri(new Uri(manifestURL), entry.Name).AbsoluteUri, Path.Combine(directory, entry.finalName()));
                    downloaded.Add(entry.Name);
                    // Each name is appended right after its fetch succeeds, so an interruption
                    // keeps every file finished so far.
                    File.AppendAllLines(saveFile, new String[] { entry.Name });
                    foreach (IAUMDownloadListener listener in myDownloadListeners)
                    {
                        // The count includes files from earlier runs, so the first new file of
                        // three after one resumed reports 2 of 3.
                        listener.downloadProgress(entry.Name, downloaded.Count, manifest.UpdateList.Files.Count);
                    }
                }
                catch (Exception e)
                {
                    // A failed file stays unlisted, and the remaining files are still tried; the
                    // update then counts as incomplete.
                    myLog.Warn("Could not download " + entry.Name + "; it is left for next time.", e);
                }
            }
            return manifest;
        }

        private void fetch(String url, String path)
        {
            // File.Create truncates an existing file. A copy that fails midway leaves a partial
            // file, but its name is not recorded.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (WebResponse response = request(url))
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(path))
            {
                input.CopyTo(output);
            }
        }

        private WebResponse request(String url)
        {
            WebRequest webRequest = WebRequest.Create(url);
            // Each request gets the selected configuration's timeout, 30000 ms unless configured
            // otherwise.
            webRequest.Timeout = ConfigFile.SelectedConfiguration.TimeoutIntervalInMS;
            return webRequest.GetResponse();
        }

        /// <summary>
        /// Registering a listener twice makes it called twice; each unregister removes one entry,
        /// and removing an absent listener does nothing.
        /// </summary>
        public void registerUpdateListener(IAUMUpdateListener listener)
        {
            myUpdateListeners.Add(listener);
        }

        public void registerDownloadListener(IAUMDownloadListener listener)
        {
            myDownloadListeners.Add(listener);
        }

        public void registerDeploymentListener(IAUMDeploymentListener listener)
        {
            myDeploymentListeners.Add(listener);
        }

        public void unregisterUpdateListener(IAUMUpdateListener listener)
        {
            myUpdateListeners.Remove(listener);
        }

        public void unregisterDownloadListener(IAUMDownloadListener listener)
        {
            myDownloadListeners.Remove(listener);
        }

        public void unregisterDeploymentListener(IAUMDeploymentListener listener)
        {
            myDeploymentListeners.Remove(listener);
        }

        /* Drops the listeners. */
        public void Dispose()
        {
            // Dispose clears the listener lists only; the manager can still check and download
            // afterwards.
            myUpdateListeners.Clear();
            myDownloadListeners.Clear();
            myDeploymentListeners.Clear();
        }
    }
}
