using System;
using System.IO;
using System.Xml.Serialization;

namespace org.fentetix.cmcf.bdtm.manifest
{
    public static class SignedManifestManager
    {
        /**
         * Reads a manifest file. Throws when it is missing or unreadable.
         */
        public static Manifest loadLocalManifest(String path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (Manifest)new XmlSerializer(typeof(Manifest)).Deserialize(stream);
            }
        }
    }
}
