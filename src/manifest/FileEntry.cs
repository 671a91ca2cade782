using System;
using System.IO;

namespace org.fentetix.cmcf.bdtm.manifest
{
    /// <summary>
    /// One file of a manifest. Name is relative to the manifest, with '/' or '\' between folders.
    /// </summary>
    public class FileEntry
    {
        public String Name;
        public String Hash;
        public long Size;
        public String Signature;
        public String Location;
        public long Timestamp;
        public bool Compressed;
        public bool Overwrite;

        public FileEntry()
        {
        }

        public FileEntry(String name, String hash, long size, String signature, String location, long timestamp, bool compressed, bool overwrite)
        {
            Name = name;
            Hash = hash;
            Size = size;
            Signature = signature;
            Location = location;
            Timestamp = timestamp;
            Compressed = compressed;
            Overwrite = overwrite;
        }

        /**
         * The name as a local relative path.
         */
        public String finalName()
        {
            return Name.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
