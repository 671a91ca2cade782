using System;

namespace org.fentetix.cmcf.aum.dm
{
    /// <summary>
    /// A named set of update URLs. Saved in the configuration file as "name.key=value" lines.
    /// </summary>
    public class AUMUrlConfiguration
    {
        public AUMUrlConfiguration(String name)
        {
            Name = name;
        }

        public String Name { get; private set; }

        public String MetaManifestURL { get; set; }

        public String ManifestURL { get; set; }

        public String VersionURL { get; set; }

        public int TimeoutIntervalInMS { get; set; } = 30000;
    }
}
