/*
 * Drives the update manager against local folders prepared by TestFolders. The tests cover the
 * check outcomes, a full download and install, resuming from a save file, and a configuration
 * round trip.
 */
using System;
using System.IO;
using org.fentetix.cmcf.aum.dm;
using Xunit;

public class AUMTests
{
    [Fact]
    public void checkOutcomesFollowVersionAndInstalledManifest()
    {
        String release = TestFolders.release("5", "a.txt");
        String client = TestFolders.newFolder();
        // Without a release, or with a path that does not exist, the check cannot finish and
        // reports not performed.
        Assert.Equal(AUMUpdateStatus.UPDATE_CHECK_NOT_PERFORMED, TestFolders.manager(client, null).checkForUpdateWithStatus());
        Assert.Equal(AUMUpdateStatus.UPDATE_CHECK_NOT_PERFORMED, TestFolders.manager(client, Path.Combine(client, "absent")).checkForUpdateWithStatus());

        AUM aum = TestFolders.manager(client, release);
        // No installed manifest exists yet, so version 5 counts as available.
        Assert.Equal(AUMUpdateStatus.UPDATE_AVAILABLE, aum.checkForUpdateWithStatus());
        aum.downloadUpdate();
        aum.foregroundCurrentDownloads();
        Assert.Equal("release 5 a.txt", File.ReadAllText(Path.Combine(client, "a.txt")));

        // Version 5 is now the installed manifest's version; a release of version 6 differs and is
        // available again.
        Assert.Equal(AUMUpdateStatus.NO_UPDATE_AVAILABLE, TestFolders.manager(client, release).checkForUpdateWithStatus());
        Assert.Equal(AUMUpdateStatus.UPDATE_AVAILABLE, TestFolders.manager(client, TestFolders.release("6", "a.txt")).checkForUpdateWithStatus());
    }

    [Fact]
    public void resumedDownloadFetchesOnlyWhatTheSaveFileOfItsVersionLacks()
    {
        String release = TestFolders.release("5", "a.txt", "b.txt");
        String folder = TestFolders.newFolder();
        String saveFile = Path.Combine(folder, AUM.DEFAULT_UPDATE_DOWNLOADS_SAVEFILE);
        String downloadedA = Path.Combine(folder, "updates", "a.txt");

        // The save file already names a.txt for version 5, so it is skipped and never written, yet
        // the update counts as complete.
        File.WriteAllLines(saveFile, new[] { "5", "a.txt" });
        AUM aum = TestFolders.manager(folder, release);
        aum.checkForUpdateWithStatus();
        aum.downloadUpdate();
        Assert.True(aum.CompletedCurrentDownloads);
        Assert.False(File.Exists(downloadedA));
        Assert.True(File.Exists(Path.Combine(folder, "updates", "b.txt")));

        // Version 4 does not match the manifest's 5, so the old list is discarded, both files are
        // fetched, and the save file is rebuilt in manifest order.
        File.WriteAllLines(saveFile, new[] { "4", "a.txt" });
        aum = TestFolders.manager(folder, release);
        aum.checkForUpdateWithStatus();
        aum.downloadUpdate();
        Assert.True(File.Exists(downloadedA));
        Assert.Equal(new[] { "5", "a.txt", "b.txt" }, File.ReadAllLines(saveFile));
    }

    [Fact]
    public void configurationSurvivesSaveAndLoad()
    {
        String path = Path.Combine(TestFolders.newFolder(), "AUMConfiguration.conf");
        AUMConfiguration config = new AUMConfiguration(path);
        config.UpdateDirectory = Path.Combine("..", "updates");
        config.BootstrapVersionURL = "http://127.0.0.1:8000/bootstrap/version";
        config.AddConfiguration(new AUMUrlConfiguration("Bootstrap Self Update"));
        config.SetCurrentConfiguration("Bootstrap Self Update");
        // The "=" inside the query must survive the split. TimeoutIntervalInMS is never set, so
        // its default 30000 is saved and read back.
        config.SelectedConfiguration.ManifestURL = "http://127.0.0.1:8000/manifest.xml?release=2";
        config.save();

        AUMConfiguration loaded = new AUMConfiguration(path);
        Assert.Equal(Path.Combine("..", "updates"), loaded.UpdateDirectory);
        Assert.Equal("http://127.0.0.1:8000/bootstrap/version", loaded.BootstrapVersionURL);
        Assert.Equal("http://127.0.0.1:8000/manifest.xml?release=2", loaded.SelectedConfiguration.ManifestURL);
        Assert.Equal(30000, loaded.SelectedConfiguration.TimeoutIntervalInMS);
    }
}
