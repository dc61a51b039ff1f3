// Stand-in for the app's pairing screen, which this slice does not hold, and for the phone's Bluetooth and the
// implants in range (the BLE library stand-in's simulation): each command makes the call that the screen or the
// phone would make; the events the app publishes are shown as the screen would show them.
using AbtBleCommProxy;
using CommunityToolkit.Mvvm.Messaging;
using Cytebex.Core.Event;
using Cytebex.Core.Extensions;
using Cytebex.Core.Repository;
using Cytebex.Platform.IMD;
using Cytebex.Platform.IMD.Communication;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.Security;
using Cytebex.Shared;
using Newtonsoft.Json.Linq;

namespace Cytebex.Phone;

public static class Bluetooth
{
    private static readonly List<object> Recipients = new();

    private static JToken Settings => Phone.Settings["bluetooth"];

    public static SessionAttributes SessionAttributes => Settings["sessionAttributes"].ToObject<SessionAttributes>();

    public static AppBluetoothConfig AppBluetoothConfig => Settings["appBluetoothConfig"].ToObject<AppBluetoothConfig>();

    /// <summary>
    /// Shows each event of the app's Bluetooth session; on a secure connection with a new relationship key the
    /// screen keeps the bond
    /// </summary>
    public static void Show(Action<string> show)
    {
        var events = ServiceUtil.Get<IEvent>();
        void On<T>(Action<T> action) where T : class
        {
            var recipient = new EventRecipient<T>(action);
            Recipients.Add(recipient);
            events.Subscribe<T>(recipient);
        }

        On<DeviceDiscoveredEvent>(e => show($"discovered: {e.Value.AdvertisedDeviceData} last discovered {e.Value.LastDiscovered}"));
        On<PasskeyEvent>(e => show($"passkey: {e.Value}"));
        On<SecureConnectedEvent>(e =>
        {
            KeepBond(e.Value.RelationshipKey);
            show($"secure connected: {(e.Value.RelationshipKey == null ? "bonded before" : "new bond")}");
        });
        On<ReadyForCommandsEvent>(e => show($"ready for commands: {e.Value}"));
        On<ReconnectingEvent>(_ => show("reconnecting"));
        On<ReconnectedEvent>(_ => show("reconnected"));
        On<DisconnectedEvent>(e => show($"disconnected ({e.Value})"));
    }

    /// <summary>
    /// The implants in range of the phone
    /// </summary>
    public static void PlaceImplants()
    {
        Simulation.AddImplant("1234567", DeviceType.ICM2);
        Simulation.AddImplant("7654321", DeviceType.ICM);
    }

    /// <summary>
    /// The pairing screen: the implant's serial and type, then the Bluetooth session that finds it
    /// </summary>
    public static void Scan(string serial, string type)
    {
        var device = ServiceUtil.Get<IDevice>();
        device.SerialNumber = serial;
        device.ImplantableDeviceType = Enum.Parse<ImplantableDeviceType>(type ?? nameof(ImplantableDeviceType.ICM2));
        device.SaveDeviceInformation();
        device.StartBluetoothSession(Settings["caPublicKey"].ToString().Base64Decode(), SessionAttributes, AppBluetoothConfig);
    }

    /// <summary>
    /// Connects to the implant found, for as long as the app wants, coming back within the app's reconnect timeout (s):
    /// with the app's identity key as bond credential the first time, bonded afterwards
    /// </summary>
    public static void Connect()
    {
        var device = ServiceUtil.Get<IDevice>();
        var security = ServiceUtil.Get<ISecurity>();
        var publicIdentityRecord = security.EcRawPublicKey(SharedConstants.AliasAppEcKeyPair).Base64Decode();
        var reconnectTimeout = AppBluetoothConfig.ReconnectTimeout / 1000;
        device.Connect(device.Bonded
            ? new ConnectionConfiguration(ConnectionConfiguration.NoTimeout, reconnectTimeout, publicIdentityRecord, device.RelationshipKey?.Base64Decode())
            : new ConnectionConfiguration(ConnectionConfiguration.NoTimeout, reconnectTimeout, publicIdentityRecord, null,
                publicIdentityRecord, security.EcPrivateKey(SharedConstants.AliasAppEcKeyPair)));
    }

    /// <summary>
    /// Ends the connection, and waits (up to 10 s) until the app shows it disconnected, as the screen does before it goes on
    /// </summary>
    public static void Disconnect()
    {
        using var disconnected = new ManualResetEventSlim();
        var events = ServiceUtil.Get<IEvent>();
        var recipient = new EventRecipient<DisconnectedEvent>(_ => disconnected.Set());
        events.Subscribe(recipient);
        ServiceUtil.Get<IDevice>().Disconnect();
        disconnected.Wait(TimeSpan.FromSeconds(10));
        events.Unsubscribe(recipient);
    }

    /// <summary>
    /// The pairing screen, before it pairs another implant: the app forgets the one it is bonded with (its device data
    /// reset), and its Bluetooth session, which looks for that implant again, ends
    /// </summary>
    public static string Forget()
    {
        var device = ServiceUtil.Get<IDevice>();
        device.BondLost();
        device.Disconnect();
        return $"forget: the app's implant data reset (bonded {device.Bonded})";
    }

    /// <summary>
    /// The phone's Bluetooth: the radio, then Android's broadcast of the adapter's state
    /// </summary>
    public static void Turn(bool on)
    {
        Simulation.SetBluetooth(on);
        if (on)
        {
            Android.Bluetooth.BluetoothAdapter.DefaultAdapter.Enable();
        }
        else
        {
            Android.Bluetooth.BluetoothAdapter.DefaultAdapter.Disable();
        }
    }

    private static void KeepBond(string relationshipKey)
    {
        if (relationshipKey == null)
        {
            return;
        }

        var device = ServiceUtil.Get<IDevice>();
        device.RelationshipKey = relationshipKey;
        device.RelationshipTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        device.Bonded = true;
        device.SaveDeviceInformation();
    }
}
