// Stand-in for the device maker's BLE library (AbtBleCommProxy) over a simulated implant: one implant in range and the
// link to it.
using static AbtBleCommProxy.CommProxyStatus;
using static AbtBleCommProxy.DeviceConnectionState;

namespace AbtBleCommProxy;

/// <summary>
/// An implant in range, as the session sees it, until the session ends. Connect: (PassKeyUpdate when bonding),
/// AlertStatusUpdate, Connected. A dropped link: Reconnecting, then AlertStatusUpdate and Connected when it comes back.
/// WriteData: DataWritten, then the implant's reply in DataReceived. Disconnect: Disconnected (RequestAborted).
/// </summary>
public sealed class DeviceEntry
{
    private const int LinkSetupTime = 100;
    private const int PairingTime = 200;
    private const int DisconnectTime = 50;
    private const int WriteTime = 10;
    private const int LinkOutage = 1000;
    private static int links;
    private readonly DeviceManager manager;
    private readonly Implant implant;
    private ConnectionSetup setup;
    private bool valid = true;
    private int link;

    internal DeviceEntry(DeviceManager manager, Implant implant)
    {
        this.manager = manager;
        this.implant = implant;
    }

    public string UUID => implant.Uuid;
    public string SerialNumber => implant.SerialNumber;
    public string ModelNumber => implant.ModelNumber;
    public string DimVersion => Read(() => implant.DimVersion);
    public string FirmwareVersion => Read(() => implant.FirmwareVersion);
    public DeviceConnectionState ConnectionState { get; private set; }
    public DeviceEntryDelegate Delegate { internal get; set; }

    internal bool Linked => link != 0;

    public CommProxyStatus Connect(ConnectionSetup connectionSetup)
    {
        lock (manager.Gate)
        {
            if (!manager.RadioOn)
            {
                return BluetoothLowEnergyUnavailable;
            }

            if (!valid || Linked || manager.State is not (DeviceManagerState.READY or DeviceManagerState.SEARCHING))
            {
                return AlreadyExists;
            }

            if (connectionSetup is ConnectionSetupV2 != (implant.Type == DeviceType.ICM2))
            {
                return INVALID_ARGUMENTS;
            }

            manager.EndSearch(null);
            setup = connectionSetup;
            var id = link = Interlocked.Increment(ref links);
            ConnectionState = CONNECTING;
            manager.SetState(DeviceManagerState.CONNECTING);
            implant.StartSession();
            manager.Trace(TraceListener.TraceLevel.Info, "CP410_Connecting", SerialNumber, connectionSetup);
            manager.After(LinkSetupTime, () => LinkUp(id));
            return OK;
        }
    }

    public CommProxyStatus Disconnect()
    {
        lock (manager.Gate)
        {
            if (!valid || !Linked)
            {
                return InvalidState;
            }

            var id = link = Interlocked.Increment(ref links);
            manager.SetState(DeviceManagerState.DISCONNECTING);
            manager.After(DisconnectTime, () => Close(id, RequestAborted));
            return OK;
        }
    }

    public CommProxyStatus WriteData(byte[] data)
    {
        lock (manager.Gate)
        {
            if (!valid)
            {
                return InvalidState;
            }

            if (ConnectionState != AUTHENTICATED)
            {
                return CommProxyDisconected;
            }

            var id = link;
            var frame = (byte[])data.Clone();
            manager.After(WriteTime, () => Carry(id, frame));
            return Success;
        }
    }

    public override string ToString() => $"DeviceEntry[SerialNumber={SerialNumber} UUID={UUID} ModelNumber={ModelNumber} ConnectionState={ConnectionState}]";

    /// <summary>The implant drops the link and comes back after a second, if the setup lets it wait that long</summary>
    internal bool Drop()
    {
        if (ConnectionState != AUTHENTICATED || manager.State != DeviceManagerState.CONNECTED)
        {
            return false;
        }

        var id = link;
        ConnectionState = CONNECTING;
        manager.SetState(DeviceManagerState.CONNECTING);
        Post(d => d.Reconnecting(this));
        manager.Trace(TraceListener.TraceLevel.Error, "CP440_LinkLost", SerialNumber);

        if (setup.ReconnectTimeout * 1000L < LinkOutage)
        {
            manager.After(Math.Max(0, setup.ReconnectTimeout) * 1000, () => Close(id, UNKNOWN));
        }
        else
        {
            manager.After(LinkOutage, () => Secure(id, reconnect: true));
        }

        return true;
    }

    /// <summary>The session ends: the link goes (reported with the cause, if any) and the entry is no longer valid</summary>
    internal void Destroy(CommProxyStatus? cause)
    {
        Close(link, cause);
        valid = false;
    }

    private void LinkUp(int id)
    {
        if (link != id)
        {
            return;
        }

        ConnectionState = CONNECTED;

        if (setup.BondCredentials == null)
        {
            Secure(id, reconnect: false);
            return;
        }

        var passkey = implant.Passkey();
        manager.Trace(TraceListener.TraceLevel.Handshake, "CP420_Pairing", SerialNumber);
        Post(d => d.PassKeyUpdate(this, new PasskeyMsgArgs { Passkey = passkey }));
        manager.After(PairingTime, () => Secure(id, reconnect: false));
    }

    private void Secure(int id, bool reconnect)
    {
        if (link != id || ConnectionState == AUTHENTICATED)
        {
            return;
        }

        byte[] relationshipKey = null;
        var status = reconnect ? OK : implant.Admit(setup, out relationshipKey);

        if (status != OK)
        {
            Close(id, status);
            return;
        }

        ConnectionState = AUTHENTICATED;
        manager.SetState(DeviceManagerState.CONNECTED);
        var alertStatus = implant.AlertStatus;
        var identityRecord = implant.IdentityRecord();
        manager.Trace(TraceListener.TraceLevel.Info, "CP430_Connected", SerialNumber, relationshipKey != null);
        Post(d => d.AlertStatusUpdate(this, new AlertStatusMsgArgs { AlertStatus = alertStatus }));
        Post(d => d.Connected(this, new BondedMsgArgs { RelationshipKey = relationshipKey, ImdIdentityRecord = identityRecord }));

        if (!reconnect && setup.ConnectionDuration != ConnectionSetup.NO_TIMEOUT && setup.ConnectionDuration <= int.MaxValue / 1000)
        {
            manager.After(Math.Max(0, setup.ConnectionDuration) * 1000, () => Close(id, REMOTE_TERMINATED_CONNECTION));
        }
    }

    private void Close(int id, CommProxyStatus? cause)
    {
        if (link != id || !Linked)
        {
            return;
        }

        link = 0;
        ConnectionState = DISCONNECTED;

        if (cause is { } status)
        {
            manager.Trace(TraceListener.TraceLevel.Info, "CP450_Disconnected", SerialNumber, status);
            Post(d => d.Disconnected(this, new CommProxyMsgArgs { Status = status }));
        }

        if (manager.State is DeviceManagerState.CONNECTING or DeviceManagerState.CONNECTED or DeviceManagerState.DISCONNECTING)
        {
            manager.SetState(DeviceManagerState.READY);
        }
    }

    /// <summary>Carries a written frame to the implant and its reply (now or, for an execution, later) back</summary>
    private void Carry(int id, byte[] frame)
    {
        if (link != id || ConnectionState != AUTHENTICATED)
        {
            var status = manager.RadioOn ? COMMUNICATION_ERROR : CommProxyDisconected;
            Post(d => d.FailedToWrite(this, new CommProxyMsgArgs { Status = status }));
            return;
        }

        Post(d => d.DataWritten(this));
        Receive(implant.Answer(frame, (delay, reply) => manager.After(delay, () =>
        {
            var later = reply();

            if (later != null && link == id && ConnectionState == AUTHENTICATED)
            {
                Receive(later);
            }
        })));
    }

    /// <summary>Delivers a frame from the implant: one Complete packet, or Start, Continue..., End</summary>
    private void Receive(byte[] frame)
    {
        var size = manager.PacketSize;

        for (var offset = 0; offset < frame.Length; offset += size)
        {
            var packet = frame[offset..Math.Min(offset + size, frame.Length)];
            var transfer = frame.Length <= size ? DataTransferStatus.Complete
                : offset == 0 ? DataTransferStatus.Start
                : offset + size >= frame.Length ? DataTransferStatus.End
                : DataTransferStatus.Continue;
            Post(d => d.DataReceived(this, new DataReceivedMsgArgs { Data = packet, DataTransferStatus = transfer }));
        }
    }

    private string Read(Func<string> attribute)
    {
        lock (manager.Gate)
        {
            return attribute();
        }
    }

    private void Post(Action<DeviceEntryDelegate> callback) => manager.Post(() =>
    {
        if (Delegate is { } entryDelegate)
        {
            callback(entryDelegate);
        }
    });
}
