using System;

namespace org.fentetix.cmcf.aum.dm
{
    public static class AUMConstants
    {
        /* The manifest of what is installed, kept in the client application root. */
        public const String INSTALLED_MANIFEST_FILENAME = "installed.manifest";
    }
}
