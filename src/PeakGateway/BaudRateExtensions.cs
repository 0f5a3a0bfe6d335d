/*
 * Maps the shared BaudRate values to the PCAN Bitrate enum used when opening channels.
 */
namespace CALVATOR.PeakPlugin;

using System;
using Peak.Can.Basic;
using CALVATOR.CommonContracts;

public static class BaudRateExtensions
{
    /// <summary>
    /// Any value without a PCAN counterpart throws ArgumentOutOfRangeException, and the PeakGateway
    /// constructor does not catch it.
    /// </summary>
    public static Bitrate ToPeakValue(this BaudRate rate) => rate switch
    {
        BaudRate.Baud1M => Bitrate.Pcan1000,
        BaudRate.Baud500K => Bitrate.Pcan500,
        BaudRate.Baud250K => Bitrate.Pcan250,
        BaudRate.Baud125K => Bitrate.Pcan125,
        BaudRate.Baud100K => Bitrate.Pcan100,
        BaudRate.Baud83K => Bitrate.Pcan83,
        BaudRate.Baud50K => Bitrate.Pcan50,
        _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, "Unsupported baud rate")
    };
}
