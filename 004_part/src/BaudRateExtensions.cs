namespace CALVATOR.PeakPlugin;

using System;
using Peak.Can.Basic;
using CALVATOR.CommonContracts;

public static class BaudRateExtensions
{
    public static Bitrate ToPeakValue(this BaudRate rate) => rate switch
    {
        BaudRate.Mbit1 => Bitrate.Pcan1000,
        BaudRate.Kbit500 => Bitrate.Pcan500,
        BaudRate.Kbit250 => Bitrate.Pcan250,
        BaudRate.Kbit125 => Bitrate.Pcan125,
        BaudRate.Kbit100 => Bitrate.Pcan100,
        BaudRate.Kbit83 => Bitrate.Pcan83,
        BaudRate.Kbit50 => Bitrate.Pcan50,
        _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, "Unsupported baud rate")
    };
}
