/*
 * Drives the Bluetooth link to one implanted device through a state machine: it starts a proxy
 * session, scans, connects and secures the link, exposes read and write as a socket, and then
 * retries or shuts down after a drop. Callbacks from DeviceManager and DeviceEntry, app calls such
 * as StartSession, ConnectToDevice and Disconnect, and subscribed Bluetooth and bond-lost events
 * all become OnEvent calls. The state actions those calls reach often raise the next event
 * themselves. Byte traffic goes through an IOHandler that is built on each connect, and proxy I/O
 * callbacks are queued on ioQueue. Device identity, firmware and bonding data are shared through
 * the IDevice service, and results are published as events through IEvent.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Core.Event;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Background;
using Cytebex.Platform.Common.StateMachine;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Workflow.Communication;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.Permissions;
using AbtBleCommProxy;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Newtonsoft.Json;
using SocketReconnectedEvent = Cytebex.Platform.IMD.Shared.Workflow.Communication.SocketReconnectedEvent;
using SocketReconnectingEvent = Cytebex.Platform.IMD.Shared.Workflow.Communication.SocketReconnectingEvent;
using SocketDisconnectedEvent = Cytebex.Platform.IMD.Shared.Workflow.Communication.SocketDisconnectedEvent;

namespace Cytebex.Platform.IMD.Communication;

/// <summary>
/// CommunicationStateMachine - is a machine which handles the IMD communication
/// </summary>
public class CommunicationStateMachine : BaseStateMachine, DeviceEntryDelegate, DeviceManagerDelegate, ISocket, ICommunicationStateMachine
{
    /// <summary>
    /// The proxy's I/O callbacks (data received, data written, write failure, abort) are handed to
    /// this queue rather than calling ioHandler on the proxy's callback thread.
    /// </summary>
    private readonly ISerializedTaskQueue ioQueue = new SerializedTaskQueue("IoQueue");
    /// <summary>
    /// Minimum gap between two reported discoveries of the wanted device. DeviceFound drops repeats
    /// that arrive sooner.
    /// </summary>
    private readonly TimeSpan blankingPeriod = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Monitor object shared by StopFindDevices, which waits on it, and StateChanged, which pulses
    /// it when a search ends.
    /// </summary>
    private readonly object stopFindDevicesLock = new object();
    /// <summary>
    /// Guards _isReconnecting and _isDisconnected, so the socket flags are read and written under
    /// one lock from any thread.
    /// </summary>
    private readonly object stateLock = new object();
    private readonly IDevice deviceServices = ServiceUtil.Get<IDevice>();
    private readonly IEvent eventServices = ServiceUtil.Get<IEvent>();
    /// <summary>
    /// Number of BleStackIssue disconnects tolerated before StateAction_Disconnected ends the
    /// session and goes Idle instead of scanning again.
    /// </summary>
    private readonly int MaxRetryScanAttempts = 4;

    private bool _isReconnecting;
    private bool _isDisconnected;
    /// <summary>
    /// Counts BleStackIssue disconnects and is reset to zero when it reaches MaxRetryScanAttempts.
    /// </summary>
    private volatile int retryScanAttemptCount;
    /// <summary>
    /// Created in Connect. The socket methods and the proxy I/O callbacks work through whichever
    /// instance is current when they run.
    /// </summary>
    private volatile IOHandler ioHandler;
    /// <summary>
    /// Stored by the constructor and by StartSession, and read by UpdateConnectionParameters when a
    /// proxy session is started.
    /// </summary>
    private volatile SessionAttributes sessionAttributes;
    /// <summary>
    /// Passed to each new IOHandler built in Connect.
    /// </summary>
    private volatile AppBluetoothConfig appBluetoothConfig;
    /// <summary>
    /// Set by an accepted DeviceFound. Cleared when the proxy reports OFF or when Connect returns
    /// AlreadyExists. IsDeviceEntryAvailable reflects it.
    /// </summary>
    private volatile DeviceEntry deviceEntry;
    /// <summary>
    /// Alert data decoded from the scan advertisement. Connected uses it as a fallback when no
    /// secure alert data arrived.
    /// </summary>
    private volatile AdvertisedDeviceData nonsecureAdvertisedDeviceData;
    /// <summary>
    /// Alert data from the secured link. It is published with ReadyForCommandsEvent and cleared on
    /// every entry into S_Disconnected.
    /// </summary>
    private volatile AdvertisedDeviceData secureAdvertisedDeviceData;
    /// <summary>
    /// Set only on iOS by the Disconnected callback. A background-safe task blocks on it until
    /// StateAction_Disconnected completes it.
    /// </summary>
    private volatile TaskCompletionSource<bool> disconnectBackgroundSafeTaskCompletionSource;
    /// <summary>
    /// Replaced by StartWorkflowSession. Each IOHandler receives the monitor that is current when
    /// Connect runs.
    /// </summary>
    private volatile PerformanceMonitor monitor = new PerformanceMonitor();
    /// <summary>
    /// Set by RequestBluetoothSessionRestart. It is used and then cleared the next time
    /// StateAction_Disconnected takes the automatic-rescan path.
    /// </summary>
    private volatile bool restartBluetoothSessionRequested;
    /// <summary>
    /// Kept in fields after the constructor subscribes them to eventServices.
    /// </summary>
    private IRecipient<BluetoothStateChangedEvent> bluetoothStateChangedEventRecipient;
    private IRecipient<BondLostDisconnectEvent> bondLostDisconnectEventRecipient;

    #region States

    /// <summary>
    /// Each state is built in the constructor with its matching StateAction_ method.
    /// </summary>
    private readonly State S_Idle;
    private readonly State S_StartSession;
    private readonly State S_DiscoverDevice;
    private readonly State S_Connect;
    private readonly State S_SecureConnected;
    private readonly State S_ReadyForCommands;
    private readonly State S_Reconnect;
    private readonly State S_Disconnect;
    private readonly State S_Disconnected;

    #endregion
    #region Events

    /// <summary>
    /// Event names passed to OnEvent. AddTransitions maps each (state, event) pair to a target
    /// state.
    /// </summary>
    private const string E_Idle = "E_Idle";
    private const string E_StartSession = "E_StartSession";
    private const string E_DiscoverDevice = "E_DiscoverDevice";
    private const string E_Connect = "E_Connect";
    private const string E_SecureConnected = "E_SecureConnected";
    private const string E_ReadyForCommands = "E_ReadyForCommands";
    private const string E_Reconnect = "E_Reconnect";
    private const string E_Disconnect = "E_Disconnect";
    private const string E_Disconnected = "E_Disconnected";

    #endregion

    /// <summary>
    /// Create a new <see cref="CommunicationStateMachine"/>
    /// </summary>
    /// <param name="caPublicKey">The device manufacturer certificate authority public key</param>
    /// <param name="sessionAttributes">The bluetooth session attributes</param>
    /// <param name="appBluetoothConfig">Bluetooth configuration settings for the app</param>
    public CommunicationStateMachine(byte[] caPublicKey, SessionAttributes sessionAttributes, AppBluetoothConfig appBluetoothConfig)
    {
        Log.Info(LogEnum.C0306);

        // The state actions are instance methods, which C# field initialisers cannot reference, so
        // the readonly states are assigned here.
        S_Idle = new State(nameof(S_Idle), StateAction_Idle);
        S_StartSession = new State(nameof(S_StartSession), StateAction_StartSession);
        S_DiscoverDevice = new State(nameof(S_DiscoverDevice), StateAction_DiscoverDevice);
        S_Connect = new State(nameof(S_Connect), StateAction_Connect);
        S_SecureConnected = new State(nameof(S_SecureConnected), StateAction_SecureConnected);
        S_ReadyForCommands = new State(nameof(S_ReadyForCommands), StateAction_ReadyForCommands);
        S_Reconnect = new State(nameof(S_Reconnect), StateAction_Reconnect);
        S_Disconnect = new State(nameof(S_Disconnect), StateAction_Disconnect);
        S_Disconnected = new State(nameof(S_Disconnected), StateAction_Disconnected);

        // Channel is built around this instance, which also implements ISocket.
        Channel = new Workflow.Communication.Channel(this);
        this.sessionAttributes = sessionAttributes;
        this.appBluetoothConfig = appBluetoothConfig;
        // Applied unconditionally here. StartSession later re-applies the key only for ICM2
        // devices.
        UpdateCaPublicKey(caPublicKey);

        // Each recipient forwards to the matching private Receive overload, which turns the event
        // into a state-machine event.
        bluetoothStateChangedEventRecipient = new EventRecipient<BluetoothStateChangedEvent>(Receive);
        bondLostDisconnectEventRecipient = new EventRecipient<BondLostDisconnectEvent>(Receive);
        eventServices.Subscribe(bluetoothStateChangedEventRecipient);
        eventServices.Subscribe(bondLostDisconnectEventRecipient);
    }
    #region DeviceEntryDelegate Methods

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.AbortDataReceived"/>
    /// </summary>
    public void AbortDataReceived(DeviceEntry deviceEntry, CommProxyMsgArgs args)
    {
        Log.Info(LogEnum.S0025, "AbortDataReceived", this, args);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        // The method group binds the ioHandler present at this moment. The lambdas in DataReceived
        // and FailedToWrite instead read the field when the queued work runs.
        ioQueue.Run(ioHandler.AbortDataReceived);
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.AgentModeUpdate"/>
    /// </summary>
    public void AgentModeUpdate(DeviceEntry deviceEntry, AgentModeUpdateMsgArgs msgArgs)
    {
        Log.Info(LogEnum.S0026, "AgentModeUpdate", this, msgArgs.AgentMode);
        CommProxyStatusLogger.LogCommProxyStatus(msgArgs.Status);

        // This interface is deprecated. Ignoring
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.AlertStatusUpdate"/>
    /// </summary>
    public void AlertStatusUpdate(DeviceEntry deviceEntry, AlertStatusMsgArgs args)
    {
        // Decoded with the current device type, so ConvertToAdvertisedDeviceData throws here for
        // any type other than ICM1 or ICM2.
        secureAdvertisedDeviceData = ConvertToAdvertisedDeviceData(args.AlertStatus);

        Log.Info(LogEnum.S0147, "AlertStatusUpdate", this, secureAdvertisedDeviceData);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.Connected"/>
    /// </summary>
    public void Connected(DeviceEntry deviceEntry, BondedMsgArgs msgArgs)
    {
        Log.Info(LogEnum.S0036, "Connected", this, deviceEntry, msgArgs?.Status.ToString() ?? "n/a");

        if (secureAdvertisedDeviceData == null)
        {
            Log.Error(LogEnum.P0299, "Connected", this);

            // In case adv data was not received use non secure adv data
            secureAdvertisedDeviceData = nonsecureAdvertisedDeviceData;
        }

        // Storing the UUID lets IsDesiredDevice match on it in later scans even without a serial
        // number.
        deviceServices.BleIdentifier = deviceEntry.UUID;

        // FwVersion is overwritten whenever the proxy reports a version. The change is only logged
        // when it differs from the stored value, and a missing stored value counts as empty.
        if (deviceEntry.FirmwareVersion != null)
        {
            string priorFwVersion = deviceServices.FwVersion ?? "";
            bool fwVersionChanged = !priorFwVersion.Equals(deviceEntry.FirmwareVersion, StringComparison.InvariantCulture);
            deviceServices.FwVersion = deviceEntry.FirmwareVersion;

            if (fwVersionChanged)
            {
                Log.Info(LogEnum.P0314, "Connected", this, priorFwVersion, deviceServices.FwVersion);
            }
        }

        // Stays null when the proxy supplies no key or when the key's text matches the stored
        // RelationshipKey. SecureConnectedArgs therefore carries a key only when it differs.
        string relationshipKey = null;

        if (msgArgs?.RelationshipKey != null)
        {
            string relationshipKeyString = System.Text.Encoding.Default.GetString(msgArgs.RelationshipKey);

            if (relationshipKeyString != null && !relationshipKeyString.Equals(deviceServices.RelationshipKey))
            {
                // Convert the relationship key to a BASE 64 string to preserve the raw data
                relationshipKey = msgArgs.RelationshipKey.Base64Encode();
            }
        }

        // The event is published before E_SecureConnected is raised, and msgArgs may be null here,
        // in which case both arguments are null.
        var secureConnectedArgs = new SecureConnectedArgs(relationshipKey, msgArgs?.ImdIdentityRecord);
        eventServices.Publish(new SecureConnectedEvent(secureConnectedArgs));
        // AddTransitions lists this event only from S_Connect and S_Reconnect. It completes a
        // connect started by StateAction_Connect or a proxy reconnect.
        base.OnEvent(E_SecureConnected);
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.ConnParamsUpdate"/>
    /// </summary>
    public void ConnParamsUpdate(DeviceEntry deviceEntry, ConnectionParamsUpdateMsgArgs args)
    {
        Log.Info(LogEnum.S0038, "ConnParamsUpdate", this, args.ConnParams);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);

        // This interface is deprecated. Ignoring
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.DataReceived"/>
    /// </summary>
    public void DataReceived(DeviceEntry deviceEntry, DataReceivedMsgArgs args)
    {
        // A null payload is logged and dropped before anything is queued.
        if (args == null)
        {
            Log.Debug(LogEnum.S0214, "DataReceived", this);
            return;
        }

        Log.Debug(LogEnum.S0004, "DataReceived", this, args.Data?.Length, args.Status, args.DataTransferStatus);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        // The lambda captures args, and it reads ioHandler only when the queue runs it.
        ioQueue.Run(() => ioHandler.DataReceived(args));
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.DataWritten"/>
    /// </summary>
    public void DataWritten(DeviceEntry deviceEntry)
    {
        Log.Debug(LogEnum.S0005, "DataWritten", this);
        ioQueue.Run(ioHandler.DataWritten);
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.Disconnected"/>
    /// </summary>
    public void Disconnected(DeviceEntry deviceEntry, CommProxyMsgArgs args)
    {
        // Idle and Disconnected take no disconnect event, so nothing would end a background safe task started there
        if (ServiceUtil.Get<IConfiguration>().IsiOS && CurrentState != S_Idle && CurrentState != S_Disconnected)
        {
            // A new source is created for every qualifying disconnect. StateAction_Disconnected
            // completes it once it has chosen between rescanning and Idle.
            disconnectBackgroundSafeTaskCompletionSource = new TaskCompletionSource<bool>();
            ServiceUtil.Get<Background.IBackground>().PerformBackgroundSafeTask(() =>
            {
                // Blocks inside the background-safe task until the source completes, then clears
                // the field.
                Task.WaitAll(disconnectBackgroundSafeTaskCompletionSource.Task);
                disconnectBackgroundSafeTaskCompletionSource = null;
            });
        }

        Log.Info(LogEnum.S0039, "Disconnected", this, args.Status);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        // The current handler is flagged before the machine moves, so I/O through it can see the
        // abort while the disconnect is handled.
        ioHandler.AbortRequested = true;
        // Example: REMOTE_TERMINATED_CONNECTION maps to Interrupted, which travels as event data
        // through S_Disconnect into StateAction_Disconnected.
        DisconnectReason disconnectReason = GetDisconnectReasonForStatus(args.Status);
        base.OnEvent(E_Disconnect, disconnectReason);
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.FailedToWrite"/>
    /// </summary>
    /// <param name="deviceEntry">The associated device</param>
    /// <param name="args">Additional error information</param>
    public void FailedToWrite(DeviceEntry deviceEntry, CommProxyMsgArgs args)
    {
        Log.Error(LogEnum.S0075, "FailedToWrite", this, args.Status);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        ioQueue.Run(() => ioHandler.FailedToWrite(args.Status));
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.FirmwareAppTypeUpdate"/>
    /// </summary>
    public void FirmwareAppTypeUpdate(DeviceEntry deviceEntry, FirmwareAppTypeUpdateMsgArgs args)
    {
        Log.Info(LogEnum.S0040, "FirmwareAppTypeUpdate", this, args.FwAppType, args.FwVersion);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);

        // This interface is deprecated. Ignoring.
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.PassKeyUpdate"/>
    /// </summary>
    public void PassKeyUpdate(DeviceEntry deviceEntry, PasskeyMsgArgs args)
    {
        // The passkey is masked in the log and passed on only inside PasskeyEvent.
        Log.Info(LogEnum.S0042, "PassKeyUpdate", this, "******");
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);

        eventServices.Publish(new PasskeyEvent(args.Passkey));
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.Reconnecting"/>
    /// </summary>
    /// <param name="deviceEntry">The associated device</param>
    public void Reconnecting(DeviceEntry deviceEntry)
    {
        Log.Verify(LogEnum.S0155, "Reconnecting", this);
        // The flags are set before the event, so a socket caller sees reconnecting at once.
        // AddTransitions lists E_Reconnect only from S_ReadyForCommands.
        IsDisconnected = false;
        IsReconnecting = true;
        base.OnEvent(E_Reconnect);
    }

    /// <summary>
    /// Implements <see cref="DeviceEntryDelegate.RtDataReceived"/>
    /// </summary>
    /// <param name="deviceEntry">The associated device</param>
    /// <param name="args">The associated real-time data</param>
    public void RtDataReceived(DeviceEntry deviceEntry, DataReceivedMsgArgs args)
    {
        // Real-time data is logged and not forwarded anywhere.
        Log.Debug(LogEnum.S0007, "RtDataReceived", this, args);
    }

    /// <inheritdoc/>
    public void FailedToUpdateFirmwareApp(DeviceEntry device, CommProxyMsgArgs msgArgs)
    {
        // Not needed for this app
    }

    /// <inheritdoc/>
    public void FwDownloadProgressUpdate(DeviceEntry device, ProgressChangedMsgArgs progressMsgArgs)
    {
        // Not needed for this app
    }

    /// <inheritdoc/>
    public void TestDataReceived(DeviceEntry device, DataReceivedMsgArgs dataReceivedMsgArgs)
    {
        // Not needed for this app
    }

    /// <inheritdoc/>
    public void UpdateFwAppComplete(DeviceEntry deviceEntry)
    {
        // Not needed for this app
    }
    #endregion

    #region DeviceManagerDelegate Methods

    /// <summary>
    /// Called when a device has been found
    /// </summary>
    /// <param name="deviceManager">An instance of the device manager</param>
    /// <param name="args">The device found event data</param>
    public void DeviceFound(DeviceManager deviceManager, DeviceEntryMsgArgs args)
    {
        Log.Debug(LogEnum.S0008, "DeviceFound", this, args.DeviceEntry?.SerialNumber, args.DeviceEntry?.UUID, args);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);

        var newDeviceEntry = args.DeviceEntry;

        // Matches on the stored serial number or BLE identifier. A non-null entry that doesn't
        // match is ignored, because the else-if acts only on null entries.
        if (IsDesiredDevice(newDeviceEntry))
        {
            DateTimeOffset discoveryTime = DateTimeOffset.UtcNow;
            string lastDiscovered = "n/a";

            // Example: with a previous discovery 3 s ago the method returns, and with one 12 s ago
            // lastDiscovered becomes "12". With no earlier time, or one in the future,
            // lastDiscovered stays "n/a".
            if (deviceServices.LastDiscovered != null && deviceServices.LastDiscovered < discoveryTime)
            {
                // Calculate the difference between LastDiscovered and current discovery time
                var durationFromLastDiscovery = discoveryTime.Subtract(deviceServices.LastDiscovered.Value);

                if (durationFromLastDiscovery < blankingPeriod)
                {
                    // This method might be called multiple times for the same device when performing 
                    // discovery with RSSI information since the device will update the advertising 
                    // information. Only pass along the device discovered event when the difference
                    // between LastDiscovered and the current time has exceeded the assigned
                    // initial blanking period.
                    return;
                }

                // The cast truncates to whole seconds, so 12.9 s gives "12".
                lastDiscovered = ((int)durationFromLastDiscovery.TotalSeconds).ToString(CultureInfo.InvariantCulture);
            }

            // Updated only after the blanking check passes, so suppressed repeats don't push the
            // window forward.
            deviceServices.LastDiscovered = discoveryTime;

            // Also kept as nonsecureAdvertisedDeviceData for Connected's fallback. This throws for
            // device types other than ICM1 and ICM2.
            AdvertisedDeviceData advertisedDeviceData = nonsecureAdvertisedDeviceData = ConvertToAdvertisedDeviceData(args.JunoAlertStatus);

            // Replaced on each accepted discovery. StateAction_Connect later connects whichever
            // entry is current.
            deviceEntry = newDeviceEntry;

            // Upon successfully finding the IMD, assign device entry delegate
            deviceEntry.Delegate = this;

            // Once bonded, the stored model number and DIM version are not overwritten with
            // advertised values.
            if (!deviceServices.Bonded)
            {
                // Only populate model number if device is not already bonded
                if (deviceEntry.ModelNumber != null)
                {
                    deviceServices.ModelNumber = deviceEntry.ModelNumber;
                }

                if (deviceEntry.DimVersion != null && !deviceEntry.DimVersion.Equals("UNKNOWN", StringComparison.InvariantCultureIgnoreCase))
                {
                    deviceServices.DimVersion = deviceEntry.DimVersion;
                }
            }

            Log.Debug(LogEnum.S0146, "DeviceFound", this, deviceEntry.SerialNumber, advertisedDeviceData, lastDiscovered);

            // Published on a separate task rather than on the proxy's callback thread.
            TaskUtil.FireAndForget(() =>
            {
                eventServices.Publish(new DeviceDiscoveredEvent(new DeviceDiscoveredArgs(advertisedDeviceData, lastDiscovered)));
            });
        }
        else if (args.DeviceEntry == null && args.Status != CommProxyStatus.RequestAborted)
        {
            // Reached when the scan reports no device with a status other than RequestAborted. The
            // status is mapped to a reason, and Disconnect runs on a separate task.
            if (args.Status == CommProxyStatus.UNKNOWN)
            {
                Log.Error(LogEnum.S0076, "DeviceFound", this);
            }

            TaskUtil.FireAndForget(() =>
            {
                Disconnect(GetDisconnectReasonForStatus(args.Status));
            });

            Log.Verify(LogEnum.S0157, "DeviceFound", this);
        }
    }

    /// <summary>
    /// Called when a state change has been made
    /// </summary>
    /// <param name="deviceManager">An instance of the device manager</param>
    /// <param name="args">The state change information</param>
    public void StateChanged(DeviceManager deviceManager, DeviceManagerStateChangeMsgArgs args)
    {
        Log.Debug(LogEnum.S0009, "StateChanged", this, args, args.Status);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);

        if (args.CurrentState == DeviceManagerState.OFF)
        {
            // When the BLE proxy session state goes to off, the device entry has been destroyed
            deviceEntry = null;
            Log.Info(LogEnum.S0201, "StateChanged", this);
        }

        if (args.PreviousState == DeviceManagerState.SEARCHING && args.CurrentState == DeviceManagerState.READY)
        {
            TaskUtil.FireAndForget(() =>
            {
                // State transitioned from searching to ready. Indicates that a stop find devices was called and that search has been cancelled.
                lock (stopFindDevicesLock)
                {
                    // Wakes StopFindDevices if it is blocked in Monitor.Wait. A pulse with no
                    // waiter is lost, which is why StopFindDevices checks the state again before
                    // waiting.
                    Monitor.Pulse(stopFindDevicesLock);
                }
            });
        }
    }

    private bool IsDesiredDevice(DeviceEntry discoveredDeviceEntry)
    {
        // A null entry never matches. Both comparisons ignore case, and a stored null serial
        // number or identifier disables that half of the test.
        return discoveredDeviceEntry != null &&
            ((deviceServices.SerialNumber != null && deviceServices.SerialNumber.Equals(discoveredDeviceEntry.SerialNumber, StringComparison.InvariantCultureIgnoreCase)) ||
             (deviceServices.BleIdentifier != null && deviceServices.BleIdentifier.Equals(discoveredDeviceEntry.UUID, StringComparison.InvariantCultureIgnoreCase)));
    }
    #endregion

    #region Socket Methods
    /// <summary>
    /// Checks if socket is reconnecting
    /// </summary>
    /// <value>
    /// True - if socket is reconnecting; false - otherwise
    /// </value>
    public bool IsReconnecting
    {
        get
        {
            lock (stateLock)
            {
                return _isReconnecting;
            }
        }
        private set
        {
            lock (stateLock)
            {
                _isReconnecting = value;
            }
        }
    }

    /// <summary>
    /// Checks if underlying connection was disconnected
    /// </summary>
    /// <value>
    /// True - if underlying connection dropped and socket is not attempting to reconnect via BLE; 
    /// false - otherwise
    /// </value>
    public bool IsDisconnected
    {
        get
        {
            lock (stateLock)
            {
                return _isDisconnected;
            }
        }
        private set
        {
            lock (stateLock)
            {
                _isDisconnected = value;
            }
        }
    }

    /// <summary>
    /// Gets the socket name.
    /// </summary>
    /// <value>
    /// The name of the socket.
    /// </value>
    public string Name => "DimSocket";

    /// <summary>
    /// Write's the data over the socket
    /// </summary>
    /// <param name="data">Data to be written</param>
    /// <param name="forced">Indicates if the write's occur even if communication has not been established (i.e. pre-authentication)</param>
    public void Write(byte[] data, bool forced)
    {
        // The state is read once, so the check and the exception message use the same value even
        // if another thread moves the machine.
        State currentState = CurrentState;

        if (currentState == S_ReadyForCommands)
        {
            // Writes through the deviceEntry and ioHandler set by the last accepted DeviceFound
            // and Connect.
            ioHandler.Write(deviceEntry, data);
        }
        else
        {
            throw new WriteFailureException($"Cannot write in current state: {currentState}");
        }
    }

    /// <summary>
    /// Reads "length" number of bytes
    /// </summary>
    /// <param name="timeout">The read timeout</param>
    /// <returns>[byte array, errorCode (0 = Normal, -1 = Timeout, byte + {64 | 128}) = disconnected</returns>
    public ReadResult Read(int timeout)
    {
        State currentState = CurrentState;

        if (currentState == S_ReadyForCommands)
        {
            return ioHandler.Read(timeout);
        }
        else
        {
            throw new ReadFailureException($"Cannot read in current state: {currentState}");
        }
    }

    /// <summary>
    /// Aborts the last command.
    /// </summary>
    /// <returns>[byte array, errorCode (0 = Normal, -1 = Timeout, byte + {64 | 128}) = disconnected</returns>
    public ReadResult AbortLastCommand(byte[] abortCommand)
    {
        State currentState = CurrentState;

        if (currentState == S_ReadyForCommands)
        {
            return ioHandler.AbortLastCommand(deviceEntry, abortCommand);
        }
        else
        {
            throw new AbortLastCommandException($"Cannot abort last command in current state: {currentState}");
        }
    }

    /// <summary>
    /// Waits for a pending command response.
    /// </summary>
    public void WaitForPendingResponse()
    {
        // Unlike Write, Read and AbortLastCommand, this doesn't check the current state first.
        ioHandler.WaitForPendingResponse();
    }

    #endregion

    #region StateMachine Overrides

    /// <inheritdoc />
    protected override State InitialState => S_Idle;

    /// <inheritdoc />
    protected override void AddTransitions()
    {
        // Main path: Idle or Disconnected, then StartSession, DiscoverDevice, Connect,
        // SecureConnected, ReadyForCommands. Reconnect loops back into SecureConnected. Every
        // other state except Disconnect and Disconnected has an E_Disconnect exit, and
        // S_Disconnect leads only to S_Disconnected.
        AddTransition(S_Idle, E_StartSession, S_StartSession);
        AddTransition(S_Disconnected, E_StartSession, S_StartSession);

        AddTransition(S_StartSession, E_DiscoverDevice, S_DiscoverDevice);
        AddTransition(S_StartSession, E_Disconnect, S_Disconnect);

        AddTransition(S_DiscoverDevice, E_Disconnect, S_Disconnect);
        AddTransition(S_DiscoverDevice, E_Connect, S_Connect);

        AddTransition(S_Connect, E_SecureConnected, S_SecureConnected);
        AddTransition(S_Connect, E_Disconnect, S_Disconnect);
        // Used when Connect returns AlreadyExists, to go back to scanning for a fresh device
        // entry.
        AddTransition(S_Connect, E_DiscoverDevice, S_DiscoverDevice);

        AddTransition(S_Reconnect, E_SecureConnected, S_SecureConnected);

        AddTransition(S_SecureConnected, E_ReadyForCommands, S_ReadyForCommands);
        AddTransition(S_SecureConnected, E_Disconnect, S_Disconnect);

        AddTransition(S_ReadyForCommands, E_Reconnect, S_Reconnect);
        AddTransition(S_ReadyForCommands, E_Disconnect, S_Disconnect);

        AddTransition(S_Reconnect, E_Disconnect, S_Disconnect);

        AddTransition(S_Disconnect, E_Disconnected, S_Disconnected);

        // From S_Disconnected, StateAction_Disconnected picks either a rescan or Idle.
        // E_StartSession from here comes from a later StartSession call.
        AddTransition(S_Disconnected, E_DiscoverDevice, S_DiscoverDevice);
        AddTransition(S_Disconnected, E_Idle, S_Idle);
    }

    #endregion

    #region IStateMachine Overrides

    /// <inheritdoc />
    public IChannel Channel { get; }

    /// <inheritdoc />
    public PerformanceData PerformanceData => monitor?.PerformanceData;

    /// <summary>
    /// Set false on entering Idle and true after FindDevices succeeds. It can also be set from
    /// outside through the property.
    /// </summary>
    private volatile bool _inService;
    /// <inheritdoc />
    public bool InService { 
        get { 
            return _inService;  
        }
        set { 
            _inService = value;
        }
    }

    /// <inheritdoc />
    public bool IsDeviceEntryAvailable => deviceEntry != null;

    /// <summary>
    /// Starts the session.
    /// </summary>
    /// <param name="caPublicKey">The device manufacturer certificate authority public key.</param>
    /// <param name="sessionAttributes">The session attributes.</param>
    /// <param name="appBluetoothConfig">Bluetooth configuration settings for the app</param>
    public void StartSession(byte[] caPublicKey, SessionAttributes sessionAttributes, AppBluetoothConfig appBluetoothConfig)
    {
        // A null in any argument aborts the call with an error log and no state change.
        if (caPublicKey == null || sessionAttributes == null || appBluetoothConfig == null)
        {
            Log.Error(LogEnum.P0361, "StartSession", this);
            return;
        }

        Log.Info(LogEnum.S0010, "StartSession", this, sessionAttributes);

        this.sessionAttributes = sessionAttributes;
        this.appBluetoothConfig = appBluetoothConfig;

        if (deviceServices.ImplantableDeviceType == ImplantableDeviceType.ICM2)
        {
            // This session attribute is currently used for ICM2 only
            UpdateCaPublicKey(caPublicKey);
        }

        // Accepted from S_Idle or S_Disconnected. The new attributes reach the proxy only if its
        // session is OFF when StateAction_StartSession runs, because StartBluetoothSession skips
        // setup otherwise.
        base.OnEvent(E_StartSession);
    }

    /// <summary>
    /// <see cref="IStateMachine.StartWorkflowSession"/>
    /// </summary>
    public void StartWorkflowSession()
    {
        Log.Debug(LogEnum.S0189, "StartWorkflowSession", this);
        // Starts fresh monitoring data. The current ioHandler keeps the monitor it was built with
        // until the next Connect.
        monitor = new PerformanceMonitor();
    }

    /// <summary>
    /// Connects to the device.
    /// </summary>
    /// <param name="connectionConfiguration">The connection parameters.</param>
    public void ConnectToDevice(ConnectionConfiguration connectionConfiguration)
    {
        Log.Debug(LogEnum.S0011, "ConnectToDevice", this);

        // If we are in the state of searching for devices then stop find devices so we can proceed to normal bonded mode
        // NOTE: Stop find devices is cooperative and non blocking. We must wait for the notifcation to acknowledge it has been 
        // cancelled so we can issue a connect and have it succeed; otherwise the connect call would be treated as a no-op.
        if (DeviceManager.Instance.State == DeviceManagerState.SEARCHING)
        {            
            Log.Debug(LogEnum.S0150, "ConnectToDevice", this);
            StopFindDevices();
            Log.Debug(LogEnum.S0151, "ConnectToDevice", this);
        }

        // The configuration becomes context.Data for StateAction_Connect.
        base.OnEvent(E_Connect, connectionConfiguration);
    }

    /// <inheritdoc/>
    public void Disconnect(DisconnectReason disconnectReason)
    {
        // The proxy state is read once, and the switch acts on that snapshot.
        DeviceManagerState state = DeviceManager.Instance.State;
        Log.Info(LogEnum.S0047, "Disconnect", this, disconnectReason, state);

        // BondLost raises E_Disconnect before touching the link, so the machine moves even when
        // the switch below returns early. Other reasons raise it at the end, after the proxy work.
        if (disconnectReason == DisconnectReason.BondLost)
        {
            base.OnEvent(E_Disconnect, disconnectReason);
        }

        switch (state)
        {
            case DeviceManagerState.UNKNOWN:
            case DeviceManagerState.OFF:
            case DeviceManagerState.READY:
                // Nothing to do
                break;
            case DeviceManagerState.SEARCHING:
                StopFindDevices();
                break;
            case DeviceManagerState.STANDBY:
            case DeviceManagerState.CONNECTING:
            case DeviceManagerState.CONNECTED:
                if (deviceEntry != null)
                {
                    Log.Debug(LogEnum.S0149, "Disconnect", this, deviceEntry.ConnectionState);

                    if (deviceEntry.ConnectionState == DeviceConnectionState.CONNECTING ||
                        deviceEntry.ConnectionState == DeviceConnectionState.CONNECTED ||
                        deviceEntry.ConnectionState == DeviceConnectionState.AUTHENTICATED)
                    {
                        // This path returns without raising E_Disconnect. For reasons other than
                        // BondLost, the machine then moves only when the proxy's Disconnected
                        // callback raises it.
                        CommProxyStatus status = deviceEntry.Disconnect();
                        Log.Info(LogEnum.S0048, "Disconnect", this, status);
                        CommProxyStatusLogger.LogCommProxyStatus(status);
                        return;
                    }
                }
                break;
            case DeviceManagerState.DISCONNECTING:
                // Do nothing
                break;
        }

        if (disconnectReason != DisconnectReason.BondLost)
        {
            base.OnEvent(E_Disconnect, disconnectReason);
        }
    }

    /// <inheritdoc/>
    public void RequestBluetoothSessionRestart()
    {
        Log.Info(LogEnum.P0468, "RequestBluetoothSessionRestart", this);
        // Takes effect only at the next entry into S_Disconnected that qualifies for automatic
        // rescan. Until then the flag stays set.
        restartBluetoothSessionRequested = true;
    }

    #endregion State Template Methods

    #region Event Handlers
    private void Receive(BluetoothStateChangedEvent @event)
    {
        OnBluetoothStatusChangedEvent(@event.Value);
    }

    private void Receive(BondLostDisconnectEvent @event)
    {
        OnBondLostDisconnectEvent();
    }

    #endregion

    #region State Actions
    private void StateAction_Idle(Context context)
    {
        InService = false;
        Log.Info(LogEnum.C0308, "StateAction_Idle", this);

        // Arriving from S_Disconnected carries a DisconnectReason, so the machine rests here. An
        // entry with no reason immediately raises E_StartSession.
        if (context.Data is DisconnectReason disconnectReason)
        {
            Log.Info(LogEnum.C0309, "StateAction_Idle", this, disconnectReason, deviceServices.Bonded);
        }
        else
        {
            base.OnEvent(E_StartSession);
        }
    }

    private void StateAction_StartSession(Context context)
    {
        Log.Info(LogEnum.C0310, "StateAction_StartSession", this);
        // This instance is registered as the DeviceManager delegate before the session starts, so
        // the proxy's state callbacks reach StateChanged.
        InitializeDeviceManager();

        CommProxyStatus status = StartBluetoothSession();
        CommProxyStatusLogger.LogCommProxyStatus(status);

        // Example: BluetoothLowEnergyUnavailable becomes BlePoweredOff. StateAction_Disconnected
        // excludes that reason from rescan, so it ends the session and goes Idle.
        switch (status)
        {
            case CommProxyStatus.OK:
                base.OnEvent(E_DiscoverDevice);
                break;
            case CommProxyStatus.BluetoothLowEnergyUnavailable:
                base.OnEvent(E_Disconnect, DisconnectReason.BlePoweredOff);
                break;
            case CommProxyStatus.NearbyPermissionRequired:
                base.OnEvent(E_Disconnect, DisconnectReason.NearbyPermissionRequired);
                break;
            case CommProxyStatus.LocationPermissionRequired:
                base.OnEvent(E_Disconnect, DisconnectReason.LocationPermissionRequired);
                break;
            case CommProxyStatus.LocationProviderUnavailable:
                base.OnEvent(E_Disconnect, DisconnectReason.LocationServicesDisabled);
                break;
            // Any other non-OK status becomes CouldNotStartSession, which is also excluded from
            // automatic rescan.
            default:
                Log.Error(LogEnum.S0077, "StateAction_StartSession", this, status);
                base.OnEvent(E_Disconnect, DisconnectReason.CouldNotStartSession);
                break;
        }
    }

    private void StateAction_DiscoverDevice(Context context)
    {
        Log.Info(LogEnum.C0311, "StateAction_DiscoverDevice", this);

        // A scan that is already running, for example when returning from S_Connect after
        // AlreadyExists, is left alone rather than restarted.
        if (DeviceManager.Instance.State != DeviceManagerState.SEARCHING)
        {
            Log.Verify(LogEnum.S0158, "StateAction_DiscoverDevice", this, deviceServices.SerialNumber, deviceServices.ModelNumber, deviceServices.BleIdentifier);

            // Unbonded devices are searched by serial number alone; model number and BLE
            // identifier are added only once bonded. Any device type other than ICM1 is searched
            // as ICM2.
            var setup = new FindDevicesSetup(
                ConnectionSetup.NO_TIMEOUT,
                deviceServices.SerialNumber,
                deviceServices.Bonded ? deviceServices.ModelNumber : null,
                deviceServices.Bonded ? deviceServices.BleIdentifier : null,
                ScanOptions.NONE,
                deviceServices.ImplantableDeviceType == ImplantableDeviceType.ICM1 ? DeviceType.ICM : DeviceType.ICM2);

            CommProxyStatus status = DeviceManager.Instance.FindDevices(setup);
            Log.Info(LogEnum.S0055, "StateAction_DiscoverDevice", this, status, DeviceManager.Instance.State);
            CommProxyStatusLogger.LogCommProxyStatus(status);

            if (status == CommProxyStatus.OK)
            {
                // The device arrives later through DeviceFound. Nothing here raises E_Connect;
                // that comes from ConnectToDevice.
                InService = true;
            }
            else
            {
                Log.Error(LogEnum.S0078, "StateAction_DiscoverDevice", this, status);
                base.OnEvent(E_Disconnect, DisconnectReason.FindDeviceFailed);
            }
        }
        else
        {
            Log.Debug(LogEnum.S0180, "StateAction_DiscoverDevice", this);
        }
    }

    private void StateAction_Connect(Context context)
    {
        // The ConnectionConfiguration passed as event data by ConnectToDevice.
        var connectionConfiguration = context.Data as ConnectionConfiguration;
        Log.Info(LogEnum.S0056, "StateAction_Connect", this, connectionConfiguration);

        if (connectionConfiguration.IsValidConfiguration())
        {
            CommProxyStatus status = Connect(connectionConfiguration);

            // OK means the request was accepted. The machine stays in S_Connect until Connected
            // raises E_SecureConnected or Disconnected raises E_Disconnect.
            if (status == CommProxyStatus.OK)
            {
                monitor.OnConnect();
            }
            else if (status == CommProxyStatus.AlreadyExists)
            {
                // This status can indicate that the received device entry object is invalid. If this happens, revert back to previous state and wait for another discovery event
                Log.Info(LogEnum.S0202, "StateAction_Connect", this);

                // Dropping the entry makes IsDeviceEntryAvailable false until DeviceFound supplies
                // a fresh one.
                deviceEntry = null;
                base.OnEvent(E_DiscoverDevice);
            }
            else
            {
                base.OnEvent(E_Disconnect, DisconnectReason.ConnectFailed);
            }
        }
        else
        {
            base.OnEvent(E_Disconnect, DisconnectReason.ConnectFailed);
        }
    }

    private void StateAction_SecureConnected(Context context)
    {
        Log.Verify(LogEnum.S0160, "StateAction_SecureConnected", this);

        // monitor.OnConnected is called for fresh connects only, not when the link returns from
        // S_Reconnect.
        if (PreviousState != S_Reconnect)
        {
            monitor.OnConnected();
        }

        // Clears the abort flag that StateAction_Reconnect or the Disconnected callback may have
        // set, before commands are allowed again.
        SetAbortRequested(false);
        base.OnEvent(E_ReadyForCommands);
    }

    private void StateAction_ReadyForCommands(Context context)
    {
        // Both branches clear the two flags. Only a return from reconnect publishes the
        // reconnected events.
        if (IsReconnecting)
        {
            Log.Verify(LogEnum.S0161, "StateAction_ReadyForCommands", this);

            SetAbortRequested(false);
            IsReconnecting = false;
            IsDisconnected = false;

            // For backward compatibility support, publish the renamed Socket events
            eventServices.Publish(new SocketReconnectedEvent());
            eventServices.Publish(new ReconnectedEvent());
        }
        else
        {
            IsReconnecting = false;
            IsDisconnected = false;
        }

        Log.Info(LogEnum.C0314, "StateAction_ReadyForCommands", this);
        // Carries the alert data from AlertStatusUpdate, or the scan data that Connected
        // substituted.
        eventServices.Publish(new ReadyForCommandsEvent(secureAdvertisedDeviceData));
    }

    private void StateAction_Reconnect(Context context)
    {
        Log.Verify(LogEnum.C0315, "StateAction_Reconnect", this);

        monitor.OnReconnecting();
        // Flags the handler so that I/O started before the drop can see the abort.
        // StateAction_SecureConnected clears it once the link is secured again.
        SetAbortRequested(true);

        // For backward compatibility support, publish the renamed Socket events
        eventServices.Publish(new SocketReconnectingEvent());
        eventServices.Publish(new ReconnectingEvent());
    }

    private void StateAction_Disconnect(Context context)
    {
        // Data that is missing or isn't a DisconnectReason is reported as Unknown.
        DisconnectReason disconnectReason = DisconnectReason.Unknown;

        if (context.Data is DisconnectReason data)
        {
            disconnectReason = data;
        }

        Log.Info(LogEnum.C0316, "StateAction_Disconnect", this, disconnectReason);
        IsReconnecting = false;
        IsDisconnected = true;

        // For backward compatibility support, publish the renamed Socket event
        eventServices.Publish(new SocketDisconnectedEvent());

        // Forwards the raw context data, not the defaulted reason. StateAction_Disconnected
        // applies the same default itself.
        base.OnEvent(E_Disconnected, context.Data);
    }

    private void StateAction_Disconnected(Context context)
    {
        Log.Info(LogEnum.C0317, "StateAction_Disconnected", this);
        monitor?.OnDisconnected();
        // Cleared so that the next ReadyForCommandsEvent carries data from the next connection.
        secureAdvertisedDeviceData = null;
        DisconnectReason disconnectReason = DisconnectReason.Unknown;

        if (context.Data is DisconnectReason data)
        {
            disconnectReason = data;
        }

        eventServices.Publish(new DisconnectedEvent(disconnectReason));
        Log.Verify(LogEnum.S0171, "StateAction_Disconnected", this, disconnectReason);

        var permissions = ServiceUtil.Get<IPermissions>();
        var configuration = ServiceUtil.Get<IConfiguration>();
        // Automatic rescan needs a bonded device, Bluetooth on and scan permission. Anything else,
        // including those four reasons, ends the proxy session and rests in Idle with the reason.
        if (deviceServices.Bonded &&
            deviceServices.BluetoothEnabled &&
            disconnectReason != DisconnectReason.BlePoweredOff &&
            disconnectReason != DisconnectReason.BondLost &&
            disconnectReason != DisconnectReason.StaleBond &&
            disconnectReason != DisconnectReason.CouldNotStartSession &&
            HasRequiredPermissionsForDeviceScan())
        {
            if (restartBluetoothSessionRequested)
            {
                // The finally block clears the request even if ending or starting the session
                // throws.
                try
                {
                    Log.Info(LogEnum.P0469, "StateAction_Disconnected", this);
                    EndBluetoothSession();
                    StartBluetoothSession();
                }
                finally
                {
                    restartBluetoothSessionRequested = false;
                }
            }
            else if (disconnectReason == DisconnectReason.FindDeviceFailed)
            {
                // Blocks the thread running this state action for five seconds before checking the
                // proxy state.
                Thread.Sleep(TimeSpan.FromSeconds(5));

                // the proxy should have its state handled by this point, but if it has not returned to ready, disconnect the device entry
                if (DeviceManager.Instance.State != DeviceManagerState.READY)
                {
                    deviceEntry?.Disconnect();
                }
            }
            else if (disconnectReason == DisconnectReason.BleStackIssue)
            {
                // Example with MaxRetryScanAttempts at 4: the first three BleStackIssue
                // disconnects rescan. The fourth brings the count to 4, which resets it, ends the
                // session and goes Idle.
                retryScanAttemptCount++;
                Log.Info(LogEnum.S0204, "StateAction_Disconnected", this, retryScanAttemptCount);
            }

            if (retryScanAttemptCount < MaxRetryScanAttempts)
            {
                // Start find in order to find instance of device based on assigned find criteria
                base.OnEvent(E_DiscoverDevice);
            }
            else
            {
                Log.Info(LogEnum.S0203, "StateAction_Disconnected", this, MaxRetryScanAttempts);
                retryScanAttemptCount = 0;
                EndBluetoothSession();
                // Idle receives the reason, so StateAction_Idle stays put instead of starting a
                // new session.
                base.OnEvent(E_Idle, disconnectReason);
            }
        }
        else
        {
            EndBluetoothSession();
            base.OnEvent(E_Idle, disconnectReason);
        }

        if (ServiceUtil.Get<IConfiguration>().IsiOS)
        {
            // The task completion source is resolved here, after choosing which path of discovery or idle to proceed to,
            // so the background safe task started on disconnect stays alive until that choice has been made
            disconnectBackgroundSafeTaskCompletionSource?.TrySetResult(true);
        }
    }

    #endregion State Actions

    #region Private Methods

    private void OnBondLostDisconnectEvent()
    {
        // Only states with an E_Disconnect transition in AddTransitions have a target for this
        // event.
        base.OnEvent(E_Disconnect, DisconnectReason.BondLost);
    }

    private void OnBluetoothStatusChangedEvent(bool bluetoothEnabled)
    {
        if (bluetoothEnabled)
        {
            Log.Info(LogEnum.S0153, "OnBluetoothStatusChangedEvent", this);
        }
        else
        {
            Log.Info(LogEnum.S0154, "OnBluetoothStatusChangedEvent", this);
        }

        // Only the scanning state reacts. In every other state this handler just logs.
        if (!bluetoothEnabled && CurrentState == S_DiscoverDevice)
        {
            base.OnEvent(E_Disconnect, DisconnectReason.BlePoweredOff);
        }
    }

    private void InitializeDeviceManager()
    {
        Log.Info(LogEnum.S0062, "InitializeDeviceManager", this);

        // Setup device manager delegate
        DeviceManager.Instance.Delegate = this;
    }

    private CommProxyStatus StartBluetoothSession()
    {
        // A session already past OFF is reused as it is: OK is returned without pushing session
        // attributes or the authentication key again.
        if (DeviceManager.Instance.State != DeviceManagerState.OFF)
        {
            Log.Info(LogEnum.S0063, "StartBluetoothSession", this);
            return CommProxyStatus.OK;
        }

        // Runs before DeviceManager.Instance.StartSession, so the attributes are in place when the
        // proxy session begins.
        UpdateConnectionParameters();
        Log.Verify(LogEnum.S0162, "StartBluetoothSession", this);

        // Note! After this call completes - I should see a Device Manager State Change into ready
        CommProxyStatus status = DeviceManager.Instance.StartSession();
        Log.Debug(LogEnum.S0012, "StartBluetoothSession", this, status);
        CommProxyStatusLogger.LogCommProxyStatus(status);

        if (status == CommProxyStatus.OK)
        {
            Log.Verify(LogEnum.S0163, "StartBluetoothSession", this);
        }
        else
        {
            Log.Verify(LogEnum.S0164, "StartBluetoothSession", this);
        }

        return status;
    }

    private void UpdateConnectionParameters()
    {
        // Only ICM1 sessions carry the stored authentication key. ICM2 relies on the CA public key
        // set through UpdateCaPublicKey.
        if (deviceServices.ImplantableDeviceType == ImplantableDeviceType.ICM1)
        {
            SetAuthenticationKey();
        }

        // With null attributes, none of these are pushed.
        if (sessionAttributes != null)
        {
            SetSessionAttribute(SessionAttribute.SUPERVISION_TIMEOUT_DELAY, sessionAttributes.SupervisionTimeoutDelay);
            SetSessionAttribute(SessionAttribute.SUPERVISION_TIMEOUT_LOW_BATT_V1, sessionAttributes.LowBattSupervisionTimeout);
            SetSessionAttribute(SessionAttribute.LATENCY_LOW_BATT_V1, sessionAttributes.LowBattLatency);
            SetSessionAttribute(SessionAttribute.MAX_INTERVAL_LOW_BATT_V1, sessionAttributes.LowBattMaxInterval);
            SetSessionAttribute(SessionAttribute.MIN_INTERVAL_LOW_BATT_V1, sessionAttributes.LowBattMinInterval);
            SetSessionAttribute(SessionAttribute.SUPERVISION_TIMEOUT_NORMAL_V1, sessionAttributes.NormalSupervisionTimeout);
            SetSessionAttribute(SessionAttribute.LATENCY_NORMAL_V1, sessionAttributes.NormalLatency);
            SetSessionAttribute(SessionAttribute.MAX_INTERVAL_NORMAL_V1, sessionAttributes.NormalMaxInterval);
            SetSessionAttribute(SessionAttribute.MIN_INTERVAL_NORMAL_V1, sessionAttributes.NormalMinInterval);
            SetSessionAttribute(SessionAttribute.OS_BOND_CONFIRM_TIMEOUT, sessionAttributes.OsBondConfirmTimeout);
            SetSessionAttribute(SessionAttribute.LINK_ENCRYPTION_TIMEOUT, sessionAttributes.LinkEncryptionYieldTimeout);
            SetSessionAttribute(SessionAttribute.ATT_MTU, sessionAttributes.AttMtu);
            SetSessionAttribute(SessionAttribute.FIND_DEVICES_RETRY_TIMEOUT, sessionAttributes.FindDevicesRetryTimeout);
            SetSessionAttribute(SessionAttribute.CONN_PARAM_NORMAL_MIN_INTERVAL_V2, sessionAttributes.ConnParamsNormalMinIntervalV2);
            SetSessionAttribute(SessionAttribute.CONN_PARAM_NORMAL_MAX_INTERVAL_V2, sessionAttributes.ConnParamsNormalMaxIntervalV2);
            SetSessionAttribute(SessionAttribute.CONN_PARAM_NORMAL_LATENCY_V2, sessionAttributes.ConnParamsNormalLatencyV2);
            SetSessionAttribute(SessionAttribute.CONN_PARAM_NORMAL_SUPERVISION_TIMEOUT_V2, sessionAttributes.ConnParamsNormalSupervisionTimeoutV2);
            SetSessionAttribute(SessionAttribute.CONN_PARAM_LOW_BATT_MIN_INTERVAL_V2, sessionAttributes.ConnParamsLowBattMinIntervalV2);
            SetSessionAttribute(SessionAttribute.CONN_PARAM_LOW_BATT_MAX_INTERVAL_V2, sessionAttributes.ConnParamsLowBattMaxIntervalV2);
            SetSessionAttribute(SessionAttribute.CONN_PARAM_LOW_BATT_LATENCY_V2, sessionAttributes.ConnParamsLowBattLatencyV2);
            SetSessionAttribute(SessionAttribute.CONN_PARAM_LOW_BATT_SUPERVISION_TIMEOUT_V2, sessionAttributes.ConnParamsLowBattSupervisionTimeoutV2);
            SetSessionAttribute(SessionAttribute.ADV_WINDOW_DELTA, sessionAttributes.AdvIntTargetWindowDelta);
            SetSessionAttribute(SessionAttribute.ADV_INT_TO_REMOTE_V1, sessionAttributes.AdvIntICM1);
            SetSessionAttribute(SessionAttribute.ADV_INT_TO_REMOTE_V2, sessionAttributes.AdvIntICM2);
            SetSessionAttribute(SessionAttribute.CONNECT_RETRIES_V1, sessionAttributes.ConnectRetriesICM1);
            SetSessionAttribute(SessionAttribute.CONNECT_RETRIES_V2, sessionAttributes.ConnectRetriesICM2);
        }
    }

    private void SetSessionAttribute(SessionAttribute sessionAttribute, int value)
    {
        // -1 marks an attribute as unset. For example, an AttMtu of -1 is skipped with an error
        // log, while 0 would be sent.
        if (value != -1)
        {
            DeviceManager.Instance.SetSessionAttribute(sessionAttribute, value);
            LogSessionAttribute(sessionAttribute, value);
        }
        else
        {
            Log.Error(LogEnum.S0182, "SetSessionAttribute", this, sessionAttribute.ToString());
        }
    }

    private void LogSessionAttribute(SessionAttribute sessionAttribute, object value)
    {
        Log.Debug(LogEnum.S0181, "LogSessionAttribute", this, sessionAttribute.ToString(), value);
    }

    private void EndBluetoothSession()
    {
        // Any running scan is stopped first, which can block for up to two seconds in
        // StopFindDevices.
        StopFindDevices();
        CommProxyStatus status = DeviceManager.Instance.EndSession();
        Log.Info(LogEnum.S0064, "EndBluetoothSession", this, status);
        CommProxyStatusLogger.LogCommProxyStatus(status);
        Log.Verify(LogEnum.S0165, "EndBluetoothSession", this);
    }

    private CommProxyStatus Connect(ConnectionConfiguration connectionConfiguration)
    {
        // A fresh handler is built on every attempt, even when the device type check below fails
        // and no connect is made.
        ioHandler = new IOHandler(monitor, appBluetoothConfig);

        Log.Info(LogEnum.S0065, "Connect", this, connectionConfiguration.ConnectionDuration == ConnectionConfiguration.NoTimeout ? "No Timeout" : connectionConfiguration.ConnectionDuration.ToString(CultureInfo.InvariantCulture));

        var status = CommProxyStatus.UNKNOWN;
        CommProxyStatusLogger.LogCommProxyStatus(status);

        ConnectionSetup connectionSetup;

        // Example: ICM2 with a V2 bonding configuration builds a ConnectionSetupV2 with the
        // identity record, bond credentials and private key. Any other type returns
        // INVALID_ARGUMENTS, which StateAction_Connect turns into ConnectFailed.
        if (deviceServices.ImplantableDeviceType == ImplantableDeviceType.ICM1)
        {
            connectionSetup = CreateConnectionSetup(connectionConfiguration);
        } 
        else if (deviceServices.ImplantableDeviceType == ImplantableDeviceType.ICM2)
        {
            connectionSetup = CreateConnectionSetupV2(connectionConfiguration);
        }
        else
        {
            Log.Error(LogEnum.P0362, "Connect", this);
            return CommProxyStatus.INVALID_ARGUMENTS;
        }

        Log.Info(LogEnum.S0066, "Connect", this, connectionSetup);
        // Connects the entry from the last accepted DeviceFound.
        status = deviceEntry.Connect(connectionSetup);
        Log.Info(LogEnum.S0067, "Connect", this, status);
        CommProxyStatusLogger.LogCommProxyStatus(status);

        return status;
    }

    private void SetAbortRequested(bool abortRequested)
    {
        Log.Debug(LogEnum.S0013, "SetAbortRequested", this, abortRequested);
        ioHandler.AbortRequested = abortRequested;
    }

    private DisconnectReason GetDisconnectReasonForStatus(CommProxyStatus status)
    {
        // Unknown is returned for any status the switch doesn't map. That includes UNKNOWN outside
        // S_Reconnect and S_Connect, and InvalidState while Bluetooth is on.
        var disconnectReason = DisconnectReason.Unknown;

        CommProxyStatusLogger.LogCommProxyStatus(status);

        switch (status)
        {
            case CommProxyStatus.Clear:
                Log.Info(LogEnum.C0729, "GetDisconnectReasonForStatus", this);
                disconnectReason = DisconnectReason.BleStackIssue;
                break;
            case CommProxyStatus.COMMUNICATION_ERROR:
                Log.Info(LogEnum.C0736, "GetDisconnectReasonForStatus", this);
                disconnectReason = DisconnectReason.BleStackIssue;
                break;
            case CommProxyStatus.RequestAborted:
                disconnectReason = DisconnectReason.Normal;
                break;
            case CommProxyStatus.Pairing_Failed:
                disconnectReason = DisconnectReason.BondingFailed;
                break;
            case CommProxyStatus.PasskeyEntryTimeout:
                disconnectReason = DisconnectReason.PasskeyEntryTimeout;
                Log.Verify(LogEnum.S0215, "GetDisconnectReasonForStatus", this);
                break;
            case CommProxyStatus.WrongPasskey:
                disconnectReason = DisconnectReason.WrongPasskey;
                Log.Verify(LogEnum.S0216, "GetDisconnectReasonForStatus", this);
                break;
            case CommProxyStatus.UNKNOWN:
                // The same UNKNOWN status means Interrupted during a reconnect and Timeout while
                // connecting.
                if (CurrentState.Equals(S_Reconnect))
                {
                    disconnectReason = DisconnectReason.Interrupted;
                }
                else if (CurrentState.Equals(S_Connect))
                {
                    disconnectReason = DisconnectReason.Timeout;
                }
                else
                {
                    Log.Info(LogEnum.C0737, "GetDisconnectReasonForStatus", this, status);
                }

                break;
            case CommProxyStatus.REMOTE_TERMINATED_CONNECTION:
                disconnectReason = DisconnectReason.Interrupted;
                break;
            case CommProxyStatus.IdleConnectionTimeout:
                Log.Verify(LogEnum.S0166, "GetDisconnectReasonForStatus", this);
                disconnectReason = DisconnectReason.IdleTimeout;
                break;
            case CommProxyStatus.INSUFFICIENT_ENCRYPTION:
                disconnectReason = DisconnectReason.InsufficientEncryption;
                break;
            case CommProxyStatus.NotAuthorized:
            case CommProxyStatus.PermissionDenied:
                disconnectReason = DisconnectReason.AuthorizationError;
                break;
            case CommProxyStatus.BluetoothLowEnergyUnavailable:
                disconnectReason = DisconnectReason.BlePoweredOff;
                break;
            case CommProxyStatus.RELATIONSHIP_KEY_MISSING:
                disconnectReason = DisconnectReason.MissingBondCredential;
                break;
            case CommProxyStatus.BOND_DATA_STALE:
                disconnectReason = DisconnectReason.StaleBond;
                break;
            case CommProxyStatus.PairingRequestRejected:
                disconnectReason = DisconnectReason.PairingCancelled;
                break;
            case CommProxyStatus.PIR_REQUEST_TIMEOUT:
                Log.Verify(LogEnum.C1767, "GetDisconnectReasonForStatus", this);
                disconnectReason = DisconnectReason.PirExpired;
                break;
            case CommProxyStatus.EXTERNAL_DEVICE_ID_INVALID:
                Log.Verify(LogEnum.S0213, "GetDisconnectReasonForStatus", this);
                disconnectReason = DisconnectReason.ExpiredBondCredentials;
                break;
            case CommProxyStatus.INVALID_PIR_CHALLENGE:
                Log.Verify(LogEnum.S0213, "GetDisconnectReasonForStatus", this);
                disconnectReason = DisconnectReason.ExpiredBondCredentials;
                break;
            case CommProxyStatus.RELATIONSHIP_KEY_INVALID:
            case CommProxyStatus.INVALID_PIR_RESPONSE:
            case CommProxyStatus.RELATIONSHIP_CREATION_FAILED:
            case CommProxyStatus.INITIATE_RELATIONSHIP_FAILED:
                Log.Verify(LogEnum.S0167, "GetDisconnectReasonForStatus", this);
                disconnectReason = DisconnectReason.InvalidBondCredentials;
                break;
            case CommProxyStatus.RELATIONSHIP_EXPIRED:
                disconnectReason = DisconnectReason.RelationshipExpired;
                break;
            // InvalidState counts as power-off only when the device service reports Bluetooth
            // disabled.
            case CommProxyStatus.InvalidState:
                if (deviceServices.BluetoothEnabled)
                {
                    Log.Info(LogEnum.C0737, "GetDisconnectReasonForStatus", this, status);
                }
                else
                {
                    disconnectReason = DisconnectReason.BlePoweredOff;
                }
                break;

            // BondLost is one of the reasons StateAction_Disconnected excludes from automatic
            // rescan.
            case CommProxyStatus.TooMany:
                disconnectReason = DisconnectReason.BondLost;
                break;

            default:
                Log.Info(LogEnum.C0737, "GetDisconnectReasonForStatus", this, status);
                break;
        }

        return disconnectReason;
    }

    private void StopFindDevices()
    {
        // Has no effect unless the proxy is searching, so Disconnect, ConnectToDevice and
        // EndBluetoothSession can call it in any state.
        if (DeviceManager.Instance.State == DeviceManagerState.SEARCHING)
        {
            Log.Debug(LogEnum.S0186, "StopFindDevices", this);
            CommProxyStatusLogger.LogCommProxyStatus(DeviceManager.Instance.StopFindDevices());
            Log.Debug(LogEnum.S0187, "StopFindDevices", this);

            // NOTE: Find device gets cancelled asynchronously, so wait for resulting device manager state change
            // at which point a notification will be issued as a result of a transition from searching to ready
            lock (stopFindDevicesLock)
            {
                // If the proxy has already left SEARCHING, Wait is skipped and timedout is false.
                // Otherwise the wait ends on the pulse from StateChanged (false) or after two
                // seconds (true). The pulse is sent under the same lock, so it cannot fall between
                // the check and Wait.
                bool timedout = DeviceManager.Instance.State == DeviceManagerState.SEARCHING && !Monitor.Wait(stopFindDevicesLock, TimeSpan.FromSeconds(2));
                Log.Debug(LogEnum.S0188, "StopFindDevices", this, timedout);
            }
        }
    }

    private void SetAuthenticationKey()
    {
        // The stored key is Base64 text. A null or empty key leaves AUTH_KEY unset and logs an
        // error.
        string authenticationKey = deviceServices.AuthenticationKey;

        if (!string.IsNullOrEmpty(authenticationKey))
        {
            byte[] key = authenticationKey.Base64Decode();
            DeviceManager.Instance.SetSessionAttribute(SessionAttribute.AUTH_KEY, key);
        }
        else
        {
            Log.Error(LogEnum.P0443, "SetAuthenticationKey", this);
        }
    }

    private AdvertisedDeviceData ConvertToAdvertisedDeviceData(ushort alertData)
    {
        // Both AlertStatusUpdate and DeviceFound decode through here, so an unsupported device
        // type makes those callbacks throw.
        switch (deviceServices.ImplantableDeviceType)
        {
            case ImplantableDeviceType.ICM1:
                // ICM 1.0 uses a subset of the Alert Status flags from the standard BLE Device Information service
                // which is documented in the BLE Service Specification Device Information Service v1.1 (per section E.1.14.1.6 of the ICM 1.0 Interface Control Document)
                //  - The Characteristic is 15 bits, with 14 used for flags
                // we only support 10 of those in ICM 1.0, and then need to mask that with one field (interrogation pending) to obtain the value required.
                return DecodeAdvertisingDataICM1(alertData);

            case ImplantableDeviceType.ICM2:
                // ICM 2.0 also provides the alert data according to the standard, but removed support for the following flags:
                // * Pacing activation mode change required, 
                // * set activation mode change required, 
                // * ICD shocked, 
                // * tachy mode terminated
                // As such, we can pull the alert data directly to a new AdvertisedDeviceData object without masking as there are no unknown values
                return DecodeAdvertisingDataICM2(alertData);

            default:
                throw new Exception($"Invalid implantable device type ({deviceServices.ImplantableDeviceType})");
        }
    }

    private AdvertisedDeviceData DecodeAdvertisingDataICM1(ushort alertData)
    {

        // Implementation Note: Although it seems odd to define this data reference, this provides a central location for this mapping, such that - if the power vs. battery status should ever change - we can fix it up here and around this area
        // This is how we decode the alert status:
        bool deviceAtEOS = (alertData & 0x40) != 0;
        // Example: alertData 0x0024 sets lowBattery (0x04) and remoteCareAlertTriggered (0x20).
        // patientNotifierTriggered, urgentAlert and highConsumptionFailure are always false for
        // ICM1.
        bool lowBattery = (alertData & 0x04) != 0;
        bool patientNotifierTriggered = false;
        bool programmedSinceLastInterrogation = (alertData & 0x10) != 0;
        bool remoteCareAlertTriggered = (alertData & 0x20) != 0;
        bool serviceApp = (alertData & 0x01) != 0;
        bool urgentAlert = false;
        bool alertTriggeredSinceLastCleared = (alertData & 0x08) != 0;
        bool highConsumptionFailure = false;

        // The raw value is passed along with the decoded flags.
        return new AdvertisedDeviceData(
             alertData,
             deviceAtEOS,
             lowBattery,
             patientNotifierTriggered,
             programmedSinceLastInterrogation,
             remoteCareAlertTriggered,
             serviceApp,
             urgentAlert,
             alertTriggeredSinceLastCleared,
             highConsumptionFailure
         );
    }

    private AdvertisedDeviceData DecodeAdvertisingDataICM2(ushort alertData)
    {
        // Implementation Note: Although this data could directly pass to the AdvertisedDeviceData constructor, this method provides a central location for this mapping, such that if adding or removing unsupported flags for ICM 2.0, those changes can be made here in future releases

        // This is how we decode the alert status according to the ICM 2.0 Interface Control Document
        bool deviceAtEOS = (alertData & 0x10) != 0;
        // The same input 0x0024 here gives lowBattery (0x04) and programmedSinceLastInterrogation
        // (0x20), because ICM2 places flags at different bits. Only patientNotifierTriggered is
        // always false.
        bool lowBattery = (alertData & 0x04) != 0;
        bool patientNotifierTriggered = false;
        bool programmedSinceLastInterrogation = (alertData & 0x20) != 0;
        bool remoteCareAlertTriggered = (alertData & 0x80) != 0;
        bool serviceApp = (alertData & 0x01) != 0;
        bool urgentAlert = (alertData & 0x08) != 0;
        bool alertTriggeredSinceLastCleared = (alertData & 0x40) != 0;
        bool highConsumptionFailure = (alertData & 0x200) != 0;

        return new AdvertisedDeviceData(
            alertData,
            deviceAtEOS,
            lowBattery,
            patientNotifierTriggered,
            programmedSinceLastInterrogation,
            remoteCareAlertTriggered,
            serviceApp,
            urgentAlert,
            alertTriggeredSinceLastCleared,
            highConsumptionFailure
        );
    }

    private ConnectionSetup CreateConnectionSetup(ConnectionConfiguration connectionConfiguration)
    {
        ConnectionSetup connectionSetup;

        // The bonding setup adds the platform id and bond credentials. Otherwise only role,
        // duration and reconnect timeout are sent.
        if (connectionConfiguration.IsBondingConfiguration())
        {
            Log.Verify(LogEnum.S0159, "CreateConnectionSetup", this);

            connectionSetup = new ConnectionSetup(
                ExternalApplicationRoleType.PATIENT_APP,
                connectionConfiguration.ConnectionDuration,
                connectionConfiguration.ReconnectTimeout,
                (int)Cytebex.Core.Data.Repository.Get<IConfiguration>().GetPlatformId(),
                connectionConfiguration.BondCredentials);
        }
        else
        {
            connectionSetup = new ConnectionSetup(
                ExternalApplicationRoleType.PATIENT_APP,
                connectionConfiguration.ConnectionDuration,
                connectionConfiguration.ReconnectTimeout);
        }

        return connectionSetup;
    }

    private ConnectionSetupV2 CreateConnectionSetupV2(ConnectionConfiguration connectionConfiguration)
    {
        ConnectionSetupV2 connectionSetup;

        // The non-bonding V2 setup sends the identity record and the stored relationship key in
        // place of bond credentials and private key.
        if (connectionConfiguration.IsBondingConfigurationV2())
        {
            Log.Verify(LogEnum.S0159, "CreateConnectionSetupV2", this);

            connectionSetup = new ConnectionSetupV2(
                ExternalApplicationRoleType.PATIENT_APP,
                connectionConfiguration.ConnectionDuration,
                connectionConfiguration.ReconnectTimeout,
                connectionConfiguration.PublicIdentityRecord,
                connectionConfiguration.BondCredentials,
                connectionConfiguration.PrivateKey);
                
            // NOTE: The platform id is encoded into the identity key so no additional data elements are needed on the call to connect
        }
        else
        {
            connectionSetup = new ConnectionSetupV2(
                ExternalApplicationRoleType.PATIENT_APP,
                connectionConfiguration.ConnectionDuration,
                connectionConfiguration.ReconnectTimeout,
                connectionConfiguration.PublicIdentityRecord,
                connectionConfiguration.RelationshipKey);
        }

        return connectionSetup;
    }

    private void UpdateCaPublicKey(byte[] caPublicKey)
    {
        // A null key only logs an error, and no CA_PUBLIC_KEY attribute is set by this call.
        if (caPublicKey != null)
        {
            // This session attribute must be set before DeviceManager.Instance.StartSession() is called
            DeviceManager.Instance.SetSessionAttribute(SessionAttribute.CA_PUBLIC_KEY, caPublicKey);
        }
        else
        {
            Log.Error(LogEnum.C1153, "UpdateCaPublicKey", this);
        }
    }

    private bool HasRequiredPermissionsForDeviceScan()
    {
        var configuration = ServiceUtil.Get<IConfiguration>();
        var device = ServiceUtil.Get<IDevice>();
        var permissions = ServiceUtil.Get<IPermissions>();

        // Example: on Android 12 or later, Bluetooth permission alone passes, whatever the state
        // of location services. Where IsAndroid12OrGreater is false, only enabled location
        // services count.
        return (permissions.IsAndroid12OrGreater && device.HasBluetoothPermission) ||
            (!permissions.IsAndroid12OrGreater && configuration.IsLocationServicesEnabled);
    }
    #endregion

    // Implemented explicitly, so callers must go through the interface to call it
    void ICommunicationStateMachine.Execute(object data = null)
    {
        // Forwards the optional data unchanged to the base state machine.
        base.Execute(data);
    }
}
