/*
 * Logical channel states: off, on, error, or not available.
 */
namespace CALVATOR.Models
{
    public enum LogicalChannelStatus
    {
        Off,
        On,
        Error,
        NotAvailable
    }
}
