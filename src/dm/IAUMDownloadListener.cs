using System;

namespace org.fentetix.cmcf.aum.dm
{
    /* Told of each file downloaded. */
    public interface IAUMDownloadListener
    {
        void downloadProgress(String fileName, int completedFiles, int totalFiles);
    }
}
