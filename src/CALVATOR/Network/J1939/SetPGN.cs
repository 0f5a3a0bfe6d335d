/*
 * Byte sub-control codes selecting which PGN to set: switch status or query response.
 */
namespace CALVATOR.Network.J1939
{
    internal enum SetPGNSubControl : byte
    {
        SwitchStatusPGN = 0x00,
        QueryResponsePGN = 0x01,
    }
}
