/*
 * Update check outcomes; failed or skipped checks report not performed.
 */
namespace org.fentetix.cmcf.aum.dm
{
    public enum AUMUpdateStatus
    {
        UPDATE_AVAILABLE,
        NO_UPDATE_AVAILABLE,
        UPDATE_CHECK_NOT_PERFORMED
    }
}
