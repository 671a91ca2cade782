/*
 * Wraps a manifest's file entries in a list that starts empty.
 */
using System.Collections.Generic;

namespace org.fentetix.cmcf.bdtm.manifest
{
    public class UpdateList
    {
        public List<FileEntry> Files = new List<FileEntry>();
    }
}
