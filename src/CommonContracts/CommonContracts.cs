namespace CALVATOR.CommonContracts;

/// <summary>
/// Represents a CAN channel with a number and name.
/// </summary>
public class CanChannelInfo
{
    /// <summary>
    /// Controller defaults to 0 when no third argument is given.
    /// </summary>
    public CanChannelInfo(int i, string name, int c = 0)
    {
        // Vendor has no setter and is only assigned here, so every channel built this way reports
        // an empty vendor.
        Vendor = string.Empty;
        Name = name;
        Num = i;
        Controller = c;
    }

    public string Vendor { get; }
    public int Num { get; }
    public string Name { get; }
    public int Controller { get; }
}

public class CanMessage
{
    public int ID { get; set; }
    /// <summary>
    /// The constructor does not set Data, so it is null until assigned.
    /// </summary>
    public byte[] Data { get; set; }
    public long TimeStamp { get; set; }

    public CanMessage()
    {
    }
}

/// <summary>
/// Represents the response from a CAN response writer when sending a CAN response that will be read.
/// </summary>
public class CanReadResult {
    public CanMessage? Msg { get; set; }
    public CanResultCode Code { get; set; }

    public static CanReadResult Success(CanMessage canMessage) => new CanReadResult { Msg = canMessage, Code = CanResultCode.Ok };
    public static CanReadResult Timeout() => new CanReadResult { Code = CanResultCode.Timeout };
    public static CanReadResult ReadFailed() => new CanReadResult { Code = CanResultCode.ReadFailed };
    public static CanReadResult Filtered() => new CanReadResult { Code = CanResultCode.Filtered };
    /// <summary>
    /// Any code is accepted here, Ok included, and Msg is left null; only Success attaches a
    /// message.
    /// </summary>
    public static CanReadResult Error(CanResultCode filterResponse) => new CanReadResult { Code = filterResponse };
    /// <summary>
    /// A result built with this constructor has Code Ok, because Ok is 0 and so the enum default,
    /// while Msg stays null.
    /// </summary>
    public CanReadResult()
    {
    }
}

public static class CanErrorCodeExtensions
{
    /// <summary>
    /// This returns the enum member name, so Nack gives "Nack"; a value with no named member gives
    /// its number as text.
    /// </summary>
    public static string ErrorMessage(this CanResultCode code) => code.ToString();
}

public class GatewayInfo
{
    public GatewayType Type { get; set; }
    public string VendorName { get; set; } = string.Empty;
    /// <summary>
    /// This defaults to an empty array rather than null, so a fresh GatewayInfo can be enumerated
    /// at once.
    /// </summary>
    public IReadOnlyCollection<CanChannelInfo> Channels { get; set; } = Array.Empty<CanChannelInfo>();
}

/// <summary>
/// The values are ordinal indices ordered from fastest to slowest, not bit rates: casting Baud1M to
/// int gives 0.
/// </summary>
public enum BaudRate
{
    Baud1M = 0,
    Baud500K = 1,
    Baud250K = 2,
    Baud125K = 3,
    Baud100K = 4,
    Baud83K = 5,
    Baud62K = 6,
    Baud50K = 7,
}

public enum CanBusState
{
    BusOn = 0,
    BusOff = 1,
    PassiveError = 2,
    BusWarning = 3,
    BusHeavy = 4,
}

/// <summary>
/// A factory method for creating gateway instances.
/// This is used to dynamically allow clients to choose gateways at run time.
/// </summary>
/// <remarks>Gateways may throw on an error in their constructors, clients of this delegate should catch those exceptions appropriately.</remarks>
public delegate ICanGateway CanGatewayFactory(uint channel, BaudRate rate);

public enum CanResultCode
{
    Ok = 0,
    Timeout = 1,
    NotReady = 2,
    InitialisationFailed = 3,
    WriteFailed = 4,
    ReadFailed = 5,
    Filtered = 6,
    PayloadError = 7,
    Nack = 8,
    NoGateway = 9,
    ErrorFrame = 10,
    NoMessage = 11,
}

public enum GatewayType
{
    Kvaser = 0,
    Peak = 1,
}

/// <summary>
/// Represents a CAN interface for sending and receiving CAN messages.
/// </summary>
public interface ICanGateway
{
    Func<uint, bool> Filter { get; set; }

    event Action<bool>? OnBusChange;

 /// <summary>
 /// Initialises the CAN interface and sets it online.
 /// This method should be called before any other methods, as it sets up the CAN bus for use.
 /// </summary>
 /// <returns>An appropriate error code.</returns>
    CanResultCode Initialise();

    CanBusState BusState();

    /// <summary>
    /// Sends a CAN message over the channel.
    /// </summary>
    CanResultCode SendMessage(uint id, byte[] data, int dlc, bool extended);

    /// <summary>
    /// Receives a CAN message from the channel with a timeout.
    /// This method will block until a message is received or the timeout expires.
    /// </summary>
    /// <param name="timeout">Minimum milliseconds to read CAN messages before responding.</param>
    /// <returns>A result status, id and a payload.</returns>
    (CanResultCode error, uint id, byte[] buffer) ReceiveMessage(int timeout);

    /// <summary>
    /// Receives a CAN message from the channel with a timeout and a filter function.
    /// This method will block until a message is received or the timeout expires.
    /// </summary>
    /// <param name="filter">Function for scanning response payload.</param>
    /// <param name="timeout">Timout for the fetching process.</param>
    CanReadResult ReceiveMessage(Func<CanMessage, CanResultCode> filter, int timeout);

    void Close();

    /// <summary>
    /// For intelligent CAN interfaces, this method flushes the transmit buffer to ensure all messages are sent.
    /// </summary>
    void FlushTx();
}

/// <summary>
/// Represents a service that can find CAN channels.
/// </summary>
public interface IChannelFinder
{
    /// <summary>
    /// Finds CAN channels available in the system.
    /// </summary>
    /// <returns>A list of CanChannelInfo representing the found channels.</returns>
    IReadOnlyList<CanChannelInfo> FindChannels();
}

public interface IGatewayPlugin
{
    CanGatewayFactory GetFactory();
    IReadOnlyList<CanChannelInfo> FindChannels();
}
