/*
 * Runs J1939 address claiming on a CAN gateway and tracks the address claims of other nodes. Start
 * runs ClaimLoop on a background task. Each pass of the loop opens the gateway, broadcasts a
 * request for address claims and its own claim, then listens for about 500 ms. Every claim it
 * hears goes through UpdateDeviceDatabase, which raises detect and reclaim events and refreshes
 * last-seen times; a claim that wins at the address being tried moves the loop on to the next
 * address. Nodes not heard from for five seconds are dropped and OnDeviceRemoved is raised.
 * SendCommand queues text commands for the loop, and cancelling the token ends the loop and clears
 * the tracked claims.
 */
namespace CALVATOR.Network.J1939;

using System.Collections.Concurrent;
using CALVATOR.CommonContracts;

public class J1939ClaimManager
{
    private readonly ICanGateway _gateway;
    /// <summary>
    /// Keyed by source address; the loop task writes it while ActiveClaims exposes it to other
    /// code, hence the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<byte, CanNameTracker> _activeClaims;
    /// <summary>
    /// addressToTry is parked at this value once it climbs past 253.
    /// </summary>
    private const int J1939_NO_NAME_CLAIM = 254;
    /// <summary>
    /// Set once an address has been taken; set back to false when a competing claim forces a move,
    /// and when the loop ends.
    /// </summary>
    private bool claimed = false;
    private DateTime lastClaimSent;
    private const int ADDRESS_REQUESTS_PERIOD_SECONDS = 1;
    private const int ADDRESS_CLAIM_REQUEST_POLLING_PERIOD_SECONDS = 30;
    private const int CAN_DEVICE_LOST_CHECK = 5;
    /// <summary>
    /// Filled by SendCommand and drained by the loop.
    /// </summary>
    private readonly BlockingCollection<string> _queue;
    private readonly byte _programmedAddress;
    private readonly J1939Name _name;
    private bool _running;
    private Task? _claimLoop;

    private readonly TimeSpan _timeout;

    public byte ClaimedAddress { get; set; }

    public event Action<byte, J1939Name>? OnClaimReceived;
    public event Action<byte>? OnAddressClaimed;
    public event Action<byte, J1939Name>? OnDeviceDetected;
    public event Action<byte, J1939Name>? OnDeviceReclaim;
    public event Action<byte, J1939Name>? OnDeviceRemoved;

    // Expose the active claims to external watchers.
    public IReadOnlyDictionary<byte, CanNameTracker> ActiveClaims => _activeClaims;

    public J1939ClaimManager(ICanGateway gateway, byte programmedAddress)
    {
        _gateway = gateway;

        _activeClaims = new ConcurrentDictionary<byte, CanNameTracker>();
        lastClaimSent = DateTime.MinValue;
        _queue = new BlockingCollection<string>(new ConcurrentQueue<string>());
        _programmedAddress = programmedAddress;
        ClaimedAddress = programmedAddress;
        // The NAME sent in every claim and compared with each claim received at the address being
        // tried.
        _name = J1939Name.FromBytes([
            0xFF,
            0xFF,
            0xFF,
            0xFF,
            0xFF,
            0xFF,
            0xFF,
            0xFF]);
        _timeout = TimeSpan.FromSeconds(CAN_DEVICE_LOST_CHECK);
    }

    public void Start(CancellationToken token)
    {
        // A second Start does not launch a second loop while the first is marked as running.
        if (!_running)
        {
            _claimLoop = Task.Run(() => { ClaimLoop(token); }, token);
        }

        _running = true;
    }

    public void Wait()
    {
        // Blocks until the loop ends after cancellation; returns at once if Start was never
        // called.
        _claimLoop?.Wait();
    }

    private void Stop()
    {
        _running = false;
        _activeClaims.Clear();
    }

    private void SendAddressClaim(byte claimAddress)
    {
        _gateway.SendMessage(J1939MessageHelper.MakeAddressClaimId(claimAddress), _name.ToBytes(), 8, extended: true);
    }

    private void CheckForTimeouts()
    {
        var now = DateTime.UtcNow;
        // ToList takes a snapshot so entries can be removed during the loop; an entry last seen 6
        // s ago is past the 5 s timeout and is removed.
        foreach (var tracked in _activeClaims.Where(tracked => (now - tracked.Value.LastSeen) > _timeout).ToList())
        {
            OnDeviceRemoved?.Invoke(tracked.Key, tracked.Value.Name);
            // The key-value overload removes the entry only if it still holds this same tracker,
            // so a tracker replaced in the meantime by UpdateDeviceDatabase survives.
            _activeClaims.TryRemove(tracked);
        }
    }

    private void ClaimLoop(CancellationToken token)
    {
        // Kept across passes, so an address that was given up stays given up until the loop
        // restarts.
        var addressToTry = _programmedAddress;
        while (!token.IsCancellationRequested)
        {
            // A scan forgets the active claims, so every module is found and read again
            if (_queue.TryTake(out string? item) && item == "scan")
            {
                _activeClaims.Clear();
            }

            _gateway.Initialise();

            // WaitOne returns true on cancellation, which skips sending; the 300 ms gives the
            // gateway time after Initialise.
            if (!token.WaitHandle.WaitOne(300))
            {
                SendAddressRequest();
                SendAddressClaim(addressToTry);
                // Remembers the address claimed in this pass, so a move to another address during
                // listening can be detected below.
                var claimSentFor = addressToTry;

                var sw = System.Diagnostics.Stopwatch.StartNew();

                while (sw.ElapsedMilliseconds < 500)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    ReadAddressClaims(ref addressToTry);
                }

                // If throughout that no device has claimed the address, do it.
                if (!claimed && addressToTry == claimSentFor && !token.IsCancellationRequested)
                {
                    claimed = true;
                    ClaimedAddress = addressToTry;
                    OnAddressClaimed?.Invoke(ClaimedAddress);
                }
            }

            _gateway.Close();
            // A one-second pause between passes, cut short by cancellation.
            token.WaitHandle.WaitOne(1000);
        }

        claimed = false;
        Stop();
    }

    /// <summary>
    /// Runs a claim pass only when a "scan" command arrives, waiting up to 5 s for each command; a
    /// cancelled TryTake throws, and the throw is caught so the loop test can end it.
    /// </summary>
    private void ClaimLoopManual(CancellationToken token)
    {
        var addressToTry = _programmedAddress;
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (_queue.TryTake(out string? item, 5000, token))
                {
                    if (item == "scan")
                    {
                        _activeClaims.Clear();

                        _gateway.Initialise();

                        if (!token.WaitHandle.WaitOne(300))
                        {
                            SendAddressRequest();
                            SendAddressClaim(addressToTry);
                            var claimSentFor = addressToTry;

                            var sw = System.Diagnostics.Stopwatch.StartNew();

                            while (sw.ElapsedMilliseconds < 500)
                            {
                                if (token.IsCancellationRequested)
                                {
                                    break;
                                }

                                ReadAddressClaims(ref addressToTry);
                            }

                            // If throughout that no device has claimed the address, do it.
                            if (!claimed && addressToTry == claimSentFor && !token.IsCancellationRequested)
                            {
                                claimed = true;
                                ClaimedAddress = addressToTry;
                                OnAddressClaimed?.Invoke(ClaimedAddress);
                            }
                        }

                        _gateway.Close();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                
            }
        }

        claimed = false;
        Stop();
    }

    private void ReadAddressClaims(ref byte addressToTry)
    {
        // Lets only address-claim PGN frames through to the reader.
        CanResultCode Filter(CanMessage msg)
        {
            var pgn = J1939MessageHelper.ExtractPGNFromCANId((uint)msg.ID);
            var source = J1939MessageHelper.GetSourceAddressFromID((uint)msg.ID);
            if (pgn != J1939MessageHelper.GET_ADDRESS_CLAIM_PGN)
            {
                return CanResultCode.Filtered;
            }

            return CanResultCode.Ok;
        }

        var res = _gateway.ReceiveMessage(Filter, 20);
        if (res.Code == CanResultCode.Ok)
        {
            if (res.Msg != null && res.Msg.Data != null)
            {
                // We have an address claim, check name.
                J1939Name name = J1939Name.FromBytes(res.Msg.Data);
                byte source = J1939MessageHelper.GetSourceAddressFromID((uint)res.Msg.ID);
                UpdateDeviceDatabase(source, name);
                OnClaimReceived?.Invoke(source, name);
                // Only a claim at the address currently being tried is a conflict; if its name
                // compares lower or equal, this node gives way and moves one address up, for
                // example 0x85 to 0x86.
                if (source == addressToTry)
                {
                    if (name.CompareTo(_name) <= 0)
                    {
                        claimed = false;
                        addressToTry++;
                        if (addressToTry > 253)
                        {
                            addressToTry = J1939_NO_NAME_CLAIM;
                        }
                    }
                }
            }
        }

        // Runs after every read, so timeouts are checked about every 20 ms while listening.
        CheckForTimeouts();
    }

    /// <summary>
    /// Records claims like ReadAddressClaims, without the conflict handling or the timeout check.
    /// </summary>
    private void ReadAddressClaimsOnly()
    {
        CanResultCode Filter(CanMessage msg)
        {
            var pgn = J1939MessageHelper.ExtractPGNFromCANId((uint)msg.ID);
            var source = J1939MessageHelper.GetSourceAddressFromID((uint)msg.ID);
            if (pgn != J1939MessageHelper.GET_ADDRESS_CLAIM_PGN)
            {
                return CanResultCode.Filtered;
            }

            return CanResultCode.Ok;
        }

        var res = _gateway.ReceiveMessage(Filter, 20);
        if (res.Code == CanResultCode.Ok)
        {
            if (res.Msg != null && res.Msg.Data != null)
            {
                // We have an address claim, check name.
                J1939Name name = J1939Name.FromBytes(res.Msg.Data);
                byte source = J1939MessageHelper.GetSourceAddressFromID((uint)res.Msg.ID);
                UpdateDeviceDatabase(source, name);
                OnClaimReceived?.Invoke(source, name);
            }
        }
    }

    private void UpdateDeviceDatabase(byte sourceAddress, J1939Name name)
    {
        DateTime now = DateTime.UtcNow;
        if (_activeClaims.TryGetValue(sourceAddress, out CanNameTracker? tracker))
        {
            // A lower-comparing name at a known address counts as a new node taking over: a
            // reclaim is raised, then a fresh tracker and a detect event follow. Any other name
            // only refreshes the last-seen time and keeps the stored name.
            if (tracker.Name.CompareTo(name) > 0)
            {
                OnDeviceReclaim?.Invoke(sourceAddress, name);
                _activeClaims[sourceAddress] = new CanNameTracker(name, now);
                OnDeviceDetected?.Invoke(sourceAddress, name);
            }
            else
            {
                tracker.LastSeen = now;
            }
        }
        else
        {
            _activeClaims[sourceAddress] = new CanNameTracker(name, now);
            OnDeviceDetected?.Invoke(sourceAddress, name);
        }
    }

    private void SendAddressRequest()
    {
        byte[] msg = J1939MessageHelper.MakeGetPGNMessage(J1939MessageHelper.GET_ADDRESS_CLAIM_PGN);
        // Sent from ClaimedAddress, which stays the programmed address until a claim succeeds.
        uint id = J1939MessageHelper.MakeCanID(priority: 6, pgn: J1939MessageHelper.GET_PGN_ID, destinationAddress: J1939MessageHelper.CAN_BROADCAST_ADDRESS, sourceAddress: ClaimedAddress);
        _gateway.SendMessage(id, data: msg, dlc: msg.Length, extended: true);
    }

    public void SendCommand(string command)
    {
        // The loop takes at most one command per pass; in ClaimLoop only "scan" has an effect,
        // clearing the tracked claims so every node is detected again.
        _queue?.Add(command);
    }
}

/// <summary>
/// A mutable name and last-seen pair that converts implicitly to and from a tuple.
/// </summary>
public class CanNameTracker(J1939Name name, DateTime lastSeen)
{
    public J1939Name Name { get; set; } = name;
    public DateTime LastSeen { get; set; } = lastSeen;

    public static implicit operator (J1939Name, DateTime)(CanNameTracker value)
    {
        return (value.Name, value.LastSeen);
    }

    public static implicit operator CanNameTracker((J1939Name, DateTime) value)
    {
        return new CanNameTracker(value.Item1, value.Item2);
    }
}
