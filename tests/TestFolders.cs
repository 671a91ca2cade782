using System;
using System.IO;
using System.Xml.Serialization;
using org.fentetix.cmcf.aum.dm;
using org.fentetix.cmcf.bdtm.manifest;
using Xunit;

// The tests start processes and look for them, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/* Temporary launcher folders and file:// releases. */
public static class TestFolders
{
    public static readonly String BuildOutput = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly String[] LauncherFiles = { "bootstrap.exe", "clonespawner.exe", "log4net.dll", "clonedBootstrap.exe.config" };

    public static String newFolder()
    {
        String path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(path);
        return path;
    }

    public static String url(String folder, String file)
    {
        return new Uri(Path.Combine(folder, file)).AbsoluteUri;
    }

    /* A release: version file, manifest listing the names, and the files, copied from the build or made up. */
    public static String release(String version, params String[] names)
    {
        String folder = newFolder();
        File.WriteAllText(Path.Combine(folder, "version"), version + "\n");
        Manifest manifest = new Manifest();
        manifest.Version = version;
        foreach (String name in names)
        {
            String built = Path.Combine(BuildOutput, name);
            if (File.Exists(built))
            {
                File.Copy(built, Path.Combine(folder, name));
            }
            else
            {
                File.WriteAllText(Path.Combine(folder, name), "release " + version + " " + name);
            }
            manifest.UpdateList.Files.Add(new FileEntry(name, "", 0, "", "", -1, false, true));
        }
        using (FileStream stream = File.Create(Path.Combine(folder, "manifest.xml")))
        {
            new XmlSerializer(typeof(Manifest)).Serialize(stream, manifest);
        }
        return folder;
    }

    /* A launcher folder holding the built launcher, whose own configuration points at the release. */
    public static String launcher(String releaseFolder)
    {
        String folder = newFolder();
        foreach (String file in LauncherFiles)
        {
            File.Copy(Path.Combine(BuildOutput, file), Path.Combine(folder, file));
        }
        File.WriteAllLines(Path.Combine(folder, "AUMConfiguration.conf"), new String[] {
            "UpdateDirectory=updates", "StagingDirectory=staging", "ClientApplicationRoot=.",
            "BootstrapMetaManifestURL=" + url(releaseFolder, "manifest.xml"),
            "BootstrapManifestURL=" + url(releaseFolder, "manifest.xml"),
            "BootstrapVersionURL=" + url(releaseFolder, "version"),
            "Default.TimeoutIntervalInMS=5000", "CurrentConfiguration=Default" });
        return folder;
    }

    /* An update manager in the folder, which is also its client root, for the release (none: no version URL). */
    public static AUM manager(String folder, String releaseFolder)
    {
        String config = Path.Combine(folder, "aum.conf");
        File.WriteAllLines(config, new String[] {
            "UpdateDirectory=updates", "StagingDirectory=staging", "ClientApplicationRoot=" + folder,
            "Default.ManifestURL=" + (releaseFolder == null ? "" : url(releaseFolder, "manifest.xml")),
            "Default.VersionURL=" + (releaseFolder == null ? "" : url(releaseFolder, "version")),
            "CurrentConfiguration=Default" });
        AUM aum = new AUM(folder, config);
        aum.initialize(folder);
        return aum;
    }
}
