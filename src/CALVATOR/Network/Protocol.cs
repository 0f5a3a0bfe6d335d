/*
 * The two CAN protocols the code distinguishes: CANopen and J1939.
 */
namespace CALVATOR.Network
{
    public enum Protocol
    {
        CanOpen,
        J1939
    }
}
