/*
 * An exception type that carries only a message, passed to the base Exception.
 */
using System;

namespace org.fentetix.cmcf.aum.dm
{
    public class DestinationDriveOutOfSpaceException : Exception
    {
        public DestinationDriveOutOfSpaceException(String message) : base(message)
        {
        }
    }
}
