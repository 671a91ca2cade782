using System;

namespace org.fentetix.cmcf.aum.dm
{
    /* Told of each general update message. */
    public interface IAUMUpdateListener
    {
        void updateMessage(String message);
    }
}
