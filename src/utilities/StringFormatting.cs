using System;

namespace org.fentetix.cmcf.bdtm.utilities
{
    public static class StringFormatting
    {
        /**
         * Formats a count with thousands separators.
         */
        public static String formatSize(long size)
        {
            return size.ToString("N0");
        }
    }
}
