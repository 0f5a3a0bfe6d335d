/*
 * Function indicator states, including a flashing error state and a not-available value.
 */
namespace CALVATOR.Models
{
    public enum FunctionIndicator
    {
        Off,
        On,
        FlashError,
        NotAvailable
    }
}
