using System;

namespace org.fentetix.cmcf.aum.dm
{
    /// <summary>
    /// An update manager: checks for, downloads and installs the releases named by its configuration.
    /// </summary>
    public interface IAUMInterface : IDisposable
    {
        AUMConfiguration ConfigFile { get; }

        /* True when every file of the update being downloaded has arrived. */
        bool CompletedCurrentDownloads { get; }

        /* Sets the folder that holds the download save files. */
        void initialize(String saveFileDirectory);

        void reportGeneralUpdateMessage(String message);

        AUMUpdateStatus checkForUpdateWithStatus();

        void downloadUpdate();

        /* Installs a completed update into the client application root. */
        void foregroundCurrentDownloads();

        void downloadStaging();

        void registerUpdateListener(IAUMUpdateListener listener);

        void registerDownloadListener(IAUMDownloadListener listener);

        void registerDeploymentListener(IAUMDeploymentListener listener);

        void unregisterUpdateListener(IAUMUpdateListener listener);

        void unregisterDownloadListener(IAUMDownloadListener listener);

        void unregisterDeploymentListener(IAUMDeploymentListener listener);
    }
}
