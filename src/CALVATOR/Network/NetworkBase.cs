/*
 * Base class for protocol networks that passes device add and remove commands from any thread to
 * one consumer loop. QueueDeviceUpdate enqueues a command and signals the semaphore.
 * ProcessDeviceUpdates waits for that signal, empties the queue, sends adds to the subclass's
 * OnNewDeviceDetected and removes to DeviceRemoved. When the loop ends it raises Disconnected.
 */
namespace CALVATOR.Network;

using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CALVATOR.Devices;

public abstract class NetworkBase<TDeviceInfo> : INetwork
{
    private readonly SemaphoreSlim _signal = new(0);
    protected ConcurrentQueue<DeviceUpdateCommand<TDeviceInfo>> _requestQueue = new();

    public event Action? Disconnected;

    public Action<CANNodeModel>? DeviceDiscovered { get; set; }

    public Action<byte>? DeviceRemoved { get; set; }

    public abstract void OnNewDeviceDetected(byte address, TDeviceInfo name);

    public abstract void Connect();

    public abstract void Disconnect();

    public abstract bool IsConnected { get; }

    public abstract ObservableCollection<CANNodeModel> EnumerateDevices();

    public abstract Task<ObservableCollection<CANNodeModel>> EnumerateDevicesAsync();

    public abstract void Discover();

    public void ProcessDeviceUpdates(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The one-second timeout lets the loop check cancellation without signals; a
                // cancelled token makes Wait throw OperationCanceledException.
                _signal.Wait(1000, token);
                // The whole queue is emptied on each wake, so later waits can return with nothing
                // to take; that is harmless.
                while (_requestQueue.TryDequeue(out DeviceUpdateCommand<TDeviceInfo>? cmd))
                {
                    switch (cmd.Command)
                    {
                        case DeviceUpdateCommands.AddDevice:
                            if (cmd.Name is null)
                            {
                                // An add with no device info is dropped, and continue moves on to
                                // the next queued command.
                                continue;
                            }

                            OnNewDeviceDetected(cmd.Address, cmd.Name);
                            break;
                        case DeviceUpdateCommands.RemoveDevice:
                            DeviceRemoved?.Invoke(cmd.Address);
                            break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        // Raised whether the loop ended by cancellation or by a caught exception; DeviceRepository
        // reacts by clearing its list and subscribing again.
        Disconnected?.Invoke();
    }

    protected void QueueDeviceUpdate(DeviceUpdateCommand<TDeviceInfo> cmd)
    {
        _requestQueue.Enqueue(cmd);
        _signal.Release();
    }
}
