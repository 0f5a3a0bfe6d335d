/*
 * Byte-backed switch kinds, numbered 0 to 3: two-position, three-position, disabled, unused.
 */
namespace CALVATOR.Models
{
    public enum SwitchType : byte
    {
        TwoPosition,
        ThreePosition,
        Disabled,
        UnUsed
    }
}
