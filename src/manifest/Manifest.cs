using System;

namespace org.fentetix.cmcf.bdtm.manifest
{
    /// <summary>
    /// A release: its version and the files it is made of. Read and written as XML.
    /// </summary>
    public class Manifest
    {
        public String Version;
        public UpdateList UpdateList = new UpdateList();
    }
}
