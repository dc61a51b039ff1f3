// Stand-in for the device maker's BLE library (AbtBleCommProxy) over a simulated implant: the Bluetooth session on the
// phone's simulated radio.
using System.Collections.Concurrent;
using static AbtBleCommProxy.CommProxyStatus;
using static AbtBleCommProxy.DeviceManagerState;

namespace AbtBleCommProxy;

/// <summary>
/// The Bluetooth session on the phone's radio: it scans for the implants in range and hands out their <see cref="DeviceEntry"/>.
/// Every callback arrives after the call that caused it has returned, in order, on the library's one callback thread.
/// </summary>
public sealed class DeviceManager
{
    private const int FirstAdvertisement = 150;
    private const int AdvertisingInterval = 1000;
    private const int ScanStopTime = 20;
    private static readonly Lazy<DeviceManager> instance = new(() => new DeviceManager());
    private readonly BlockingCollection<Action> callbacks = new();
    private readonly Dictionary<SessionAttribute, object> sessionAttributes = new();
    private volatile DeviceManagerState state = OFF;
    private FindDevicesSetup search;
    private Timer advertising;

    /// <summary>Guards the radio, the session, the entries and the implants</summary>
    internal readonly object Gate = new();
    internal readonly List<Implant> Implants = new();
    internal readonly Dictionary<Implant, DeviceEntry> Entries = new();
    internal bool RadioOn = true;

    private DeviceManager()
    {
        new Thread(() =>
        {
            foreach (var callback in callbacks.GetConsumingEnumerable())
            {
                try
                {
                    callback();
                }
                catch (Exception e)
                {
                    TraceListener.Write(TraceListener.TraceLevel.Fault, "CP900_CallbackFailed", [e.GetType().Name, e.Message]);
                }
            }
        }) { IsBackground = true, Name = "AbtBleCommProxy" }.Start();
    }

    public static DeviceManager Instance => instance.Value;

    public DeviceManagerState State => state;

    public DeviceManagerDelegate Delegate { internal get; set; }

    public CommProxyStatus SetSessionAttribute(SessionAttribute sessionAttribute, int value) => Keep(sessionAttribute, value);

    public CommProxyStatus SetSessionAttribute(SessionAttribute sessionAttribute, byte[] value) => Keep(sessionAttribute, value);

    /// <summary>Starts the session: READY when it returns OK</summary>
    public CommProxyStatus StartSession()
    {
        lock (Gate)
        {
            if (!AndroidPlatformService.Initialized || state != OFF)
            {
                return InvalidState;
            }

            if (!RadioOn)
            {
                return BluetoothLowEnergyUnavailable;
            }

            SetState(READY);
            Trace(TraceListener.TraceLevel.Info, "CP101_SessionStarted");
            return OK;
        }
    }

    /// <summary>Ends the session: the scan and any link end without callbacks, the entries are destroyed, the state is OFF</summary>
    public CommProxyStatus EndSession()
    {
        lock (Gate)
        {
            if (state == OFF)
            {
                return InvalidState;
            }

            Shutdown(null);
            Trace(TraceListener.TraceLevel.Info, "CP102_SessionEnded");
            return OK;
        }
    }

    /// <summary>Scans: SEARCHING when it returns OK; each matching implant that advertises is reported about once a second</summary>
    public CommProxyStatus FindDevices(FindDevicesSetup findDevicesSetup)
    {
        lock (Gate)
        {
            if (!RadioOn)
            {
                return BluetoothLowEnergyUnavailable;
            }

            if (state != READY)
            {
                return InvalidState;
            }

            search = findDevicesSetup;
            SetState(SEARCHING);
            advertising = new Timer(_ => Advertise(), null, FirstAdvertisement, AdvertisingInterval);
            Trace(TraceListener.TraceLevel.Info, "CP380_FindDevices", findDevicesSetup);
            return OK;
        }
    }

    /// <summary>Stops the scan soon after it returns: DeviceFound without an entry (RequestAborted), then SEARCHING to READY</summary>
    public CommProxyStatus StopFindDevices()
    {
        lock (Gate)
        {
            if (state != SEARCHING)
            {
                return InvalidState;
            }

            After(ScanStopTime, () =>
            {
                if (state == SEARCHING)
                {
                    EndSearch(RequestAborted);
                    SetState(READY);
                }
            });
            return OK;
        }
    }

    /// <summary>Payload bytes of one data packet: the ATT MTU less 3</summary>
    internal int PacketSize => sessionAttributes.TryGetValue(SessionAttribute.ATT_MTU, out var mtu) && mtu is int value && value > 23 ? value - 3 : 20;

    internal void SetRadio(bool on)
    {
        lock (Gate)
        {
            if (RadioOn == on)
            {
                return;
            }

            RadioOn = on;
            Trace(on ? TraceListener.TraceLevel.Info : TraceListener.TraceLevel.Error, on ? "CP501_BluetoothOn" : "CP500_BluetoothOff");

            if (!on && state != OFF)
            {
                Shutdown(BluetoothLowEnergyUnavailable);
            }
        }
    }

    /// <summary>Ends the scan, the links and the session; reports the cause on each when there is one</summary>
    private void Shutdown(CommProxyStatus? cause)
    {
        EndSearch(cause);

        foreach (var entry in Entries.Values)
        {
            entry.Destroy(cause);
        }

        Entries.Clear();
        SetState(OFF);
    }

    internal void EndSearch(CommProxyStatus? cause)
    {
        if (search == null)
        {
            return;
        }

        advertising.Dispose();
        search = null;

        if (cause is { } status)
        {
            Post(() => Delegate?.DeviceFound(this, new DeviceEntryMsgArgs { Status = status }));
        }
    }

    private void Advertise()
    {
        lock (Gate)
        {
            if (search == null)
            {
                return;
            }

            foreach (var implant in Implants.Where(search.Matches))
            {
                if (!Entries.TryGetValue(implant, out var entry))
                {
                    Entries[implant] = entry = new DeviceEntry(this, implant);
                }

                if (!entry.Linked)
                {
                    var alertStatus = implant.AlertStatus;
                    Trace(TraceListener.TraceLevel.Trace, "CP387_DeviceFound", entry.UUID, entry.SerialNumber);
                    Post(() => Delegate?.DeviceFound(this, new DeviceEntryMsgArgs { DeviceEntry = entry, JunoAlertStatus = alertStatus }));
                }
            }
        }
    }

    private CommProxyStatus Keep(SessionAttribute sessionAttribute, object value)
    {
        lock (Gate)
        {
            sessionAttributes[sessionAttribute] = value;
            return OK;
        }
    }

    internal void SetState(DeviceManagerState newState)
    {
        var previous = state;

        if (previous != newState)
        {
            state = newState;
            Post(() => Delegate?.StateChanged(this, new DeviceManagerStateChangeMsgArgs { PreviousState = previous, CurrentState = newState }));
        }
    }

    internal void Trace(TraceListener.TraceLevel level, string name, params object[] args) => Post(() => TraceListener.Write(level, name, args));

    internal void Post(Action callback) => callbacks.Add(callback);

    /// <summary>Runs the action under <see cref="Gate"/> after the delay (air time of the simulated radio)</summary>
    internal void After(int milliseconds, Action action) => Task.Delay(milliseconds).ContinueWith(_ =>
    {
        lock (Gate)
        {
            action();
        }
    });
}

/// <summary>
/// Prepares the library on the phone; a session starts only after it
/// </summary>
public static class AndroidPlatformService
{
    internal static bool Initialized { get; private set; }

    public static void InitializePlaform() => Initialized = true;
}
