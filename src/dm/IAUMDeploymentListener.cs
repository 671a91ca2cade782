using System;

namespace org.fentetix.cmcf.aum.dm
{
    /* Told of each file installed. */
    public interface IAUMDeploymentListener
    {
        void fileDeployed(String fileName);
    }
}
