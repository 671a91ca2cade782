/*
 * Tests the launcher's self-update end to end under mono, and its cloner directly. It covers a
 * full update and handover to the clone, a partial download, clone cleanup, a missing spawner, and
 * the spawner waiting on a process while ClientController sees it running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using org.fentetix.cmcf.aum.bootstrap.cloner;
using org.fentetix.cmcf.aum.dm;
using org.fentetix.cmcf.aum.gui;
using org.fentetix.cmcf.aum.utilities;
using Xunit;

public class BootstrapClonerTests
{
    /// <summary>
    /// The condition is polled up to 300 times at 200 ms, about a minute in all, then tested once
    /// more to give the result.
    /// </summary>
    private static bool waitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++)
        {
            Thread.Sleep(200);
        }
        return condition();
    }

    [Fact]
    public void launcherUpdatesItselfAndHandsOverToTheClone()
    {
        // The release adds extra.txt to the launcher files, so its arrival shows the update was
        // installed.
        String release = TestFolders.release("7", TestFolders.LauncherFiles.Concat(new[] { "extra.txt" }).ToArray());
        String launcher = TestFolders.launcher(release);
        String clone = Path.Combine(launcher, "clone");

        ProcessStartInfo start = new ProcessStartInfo("mono", "bootstrap.exe");
        start.WorkingDirectory = launcher;
        start.UseShellExecute = false;
        Process process = Process.Start(start);
        // The launcher must exit with code 0 within two minutes.
        Assert.True(process.WaitForExit(120000));
        Assert.Equal(0, process.ExitCode);

        // extra.txt must be in both the launcher and the clone, and the installed manifest must
        // equal the release's manifest.xml.
        Assert.Equal("release 7 extra.txt", File.ReadAllText(Path.Combine(launcher, "extra.txt")));
        Assert.Equal("release 7 extra.txt", File.ReadAllText(Path.Combine(clone, "extra.txt")));
        Assert.Equal(File.ReadAllText(Path.Combine(release, "manifest.xml")), File.ReadAllText(Path.Combine(launcher, AUMConstants.INSTALLED_MANIFEST_FILENAME)));
        // The clone's bootstrap.exe.config must match the launcher's clonedBootstrap.exe.config,
        // and its update and staging folders must end in "_bootstrap".
        Assert.Equal(File.ReadAllText(Path.Combine(launcher, "clonedBootstrap.exe.config")), File.ReadAllText(Path.Combine(clone, "bootstrap.exe.config")));
        AUMConfiguration cloneConfig = new AUMConfiguration(Path.Combine(clone, "AUMConfiguration.conf"));
        Assert.EndsWith("_bootstrap", cloneConfig.UpdateDirectory);
        Assert.EndsWith("_bootstrap", cloneConfig.StagingDirectory);
        // The spawner started the clone once the launcher had gone, and the clone wrote its own clone's configuration.
        Assert.True(waitFor(() => File.Exists(Path.Combine(clone, "clone", "AUMConfiguration.conf"))));
    }

    [Fact]
    public void partialDownloadStagesAndReturns()
    {
        String release = TestFolders.release("3", "a.txt", "b.txt", "missing.txt");
        // Deleting missing.txt makes one file fetch fail, so the update can never complete.
        File.Delete(Path.Combine(release, "missing.txt"));
        String launcher = TestFolders.launcher(release);
        AUM aum = new AUM(launcher, Path.Combine(launcher, "AUMConfiguration.conf"));
        aum.initialize(launcher);

        // This is called directly, without a process, to see what a partial update leaves behind.
        new BootstrapCloner(launcher, "bootstrap.exe").updateBootstrap(aum, new AUMDownloaderForm());

        Assert.True(File.Exists(Path.Combine(launcher, "updates", "_bootstrap", "b.txt")));
        Assert.True(File.Exists(Path.Combine(launcher, "staging", "_bootstrap", "b.txt")));
        // The update save file ends up in the clone folder and lists version 3 with the two files
        // that arrived; nothing is installed into the clone.
        Assert.Equal(new[] { "3", "a.txt", "b.txt" }, File.ReadAllLines(Path.Combine(launcher, "clone", AUM.DEFAULT_UPDATE_DOWNLOADS_SAVEFILE)));
        Assert.False(File.Exists(Path.Combine(launcher, "clone", "b.txt")));
    }

    [Fact]
    public void cleanUpCloneKeepsOnlyTheSaveFiles()
    {
        String launcher = TestFolders.newFolder();
        String clone = Path.Combine(launcher, "clone");
        Directory.CreateDirectory(Path.Combine(clone, "sub"));
        String[] saveFiles = { AUM.DEFAULT_STAGING_DOWNLOADS_SAVEFILE, AUM.DEFAULT_UPDATE_DOWNLOADS_SAVEFILE };
        // The clone is seeded with both save files, an executable and a file in a subfolder.
        foreach (String name in saveFiles.Concat(new[] { "bootstrap.exe", Path.Combine("sub", "old.dll") }))
        {
            File.WriteAllText(Path.Combine(clone, name), name);
        }
        BootstrapCloner cloner = new BootstrapCloner(launcher, "bootstrap.exe");
        Assert.True(cloner.cloneExists());

        cloner.cleanUpClone();

        Assert.False(cloner.cloneExists());
        // Only the save files remain, with their contents kept, and cloneExists reports false even
        // though the folder is still there.
        Assert.Equal(saveFiles, Directory.GetFileSystemEntries(clone).Select(Path.GetFileName).OrderBy(name => name));
        Assert.Equal(AUM.DEFAULT_UPDATE_DOWNLOADS_SAVEFILE, File.ReadAllText(Path.Combine(clone, AUM.DEFAULT_UPDATE_DOWNLOADS_SAVEFILE)));
    }

    [Fact]
    public void callApplicationSpawnerWithoutSpawnerThrows()
    {
        String folder = TestFolders.newFolder();
        // The exception type and its exact message, naming the expected clonespawner.exe path, are
        // both asserted.
        Exception thrown = Assert.Throws<Exception>(() => BootstrapCloner.callApplicationSpawner(folder, "bootstrap.exe"));
        Assert.Equal("Application spawner could not be found at " + Path.Combine(folder, "clonespawner.exe") + ".", thrown.Message);
    }

    [Fact]
    public void spawnerWaitsForTheProcessAndIsSeenRunningMeanwhile()
    {
        String folder = TestFolders.newFolder();
        String marker = Path.Combine(folder, "started");
        String program = Path.Combine(folder, "program.sh");
        // The program the spawner starts is a script that creates a marker file, so its start can
        // be observed.
        File.WriteAllText(program, "#!/bin/sh\ntouch '" + marker + "'\n");
        Process.Start("chmod", "+x " + program).WaitForExit();
        // The sleep process lives about three seconds; this is the process id the spawner waits
        // on.
        Process sleeper = Process.Start("sleep", "3");
        ClientController controller = new ClientController(TestFolders.BuildOutput, "clonespawner.exe");

        // The spawner takes the process id first and then the program path, quoted in case of
        // spaces.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(TestFolders.BuildOutput, "clonespawner.exe") + "\" " + sleeper.Id + " \"" + program + "\"");
        start.WorkingDirectory = TestFolders.BuildOutput;
        start.UseShellExecute = false;
        Process spawner = Process.Start(start);
        // Halfway through the sleep, the spawner must still be waiting, found by ClientController
        // through its mono command line, and the marker must not exist yet.
        Thread.Sleep(1500);
        Assert.True(controller.isRunning());
        Assert.False(File.Exists(marker));

        Assert.True(spawner.WaitForExit(30000));
        // Once the sleep ends, the spawner starts the script and exits: the marker appears and the
        // spawner is no longer seen running.
        Assert.True(waitFor(() => File.Exists(marker)));
        Assert.False(controller.isRunning());
    }
}
