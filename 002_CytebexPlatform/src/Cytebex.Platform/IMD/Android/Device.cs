using System;
using AbtBleCommProxy;
using Cytebex.Core.Data;
using Cytebex.Core.Event;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Core.Utils;
using Cytebex.Platform.Common;
using Cytebex.Platform.IMD.Communication;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Workflow.Communication;
using Android.OS;
using CommunityToolkit.Mvvm.Messaging;
using Java.Lang;
using Java.Security;
using Exception = System.Exception;
using Cytebex.Platform.Permissions;
using Java.Util;

namespace Cytebex.Platform.IMD
{
    /// <summary>
    /// The <see cref="Device"/> class forms the complex API for interacting with the
    /// implantable device.  It abstracts the technical detail of the Bluetooth communications
    /// between the device (e.g. FreeStyle libre 3 Plus sensor or Endo device) and the mobile platform,
    /// which it turn utilizes the CytebexCommLib library that utilizes the native device OS
    /// (android/IOS) Bluetooth APIs.
    /// </summary>
    public class Device : IDevice
    {


        /// <summary>
        /// With PublicationOnly, threads racing on first access may each build a Device, and so
        /// each call InitializePlaform, but only one instance is ever returned.
        /// </summary>
        private static Lazy<IDevice> instance = new Lazy<IDevice>(() =>
        {
            return new Device();
        }, System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public static IDevice SharedInstance => instance.Value;

        /// <summary>
        /// Null until Initialize loads it from the DAO, and every shared device data property
        /// dereferences it, so those properties must not be touched before Initialize.
        /// </summary>
        private volatile IDeviceData deviceData;

        /// <summary>
        /// Mock state machine to use when mocking device interactions
        /// </summary>
        private ICommunicationStateMachine mockCommunicationStateMachine;

        /// <summary>
        /// Created by the first StartBluetoothSession. Members using "?." fall back to defaults
        /// before that, but PerformanceData and Connect dereference it directly and need a session
        /// first.
        /// </summary>
        private ICommunicationStateMachine CommunicationStateMachine { get; set; }

        public IChannel Channel => CommunicationStateMachine?.Channel;
        public PerformanceData PerformanceData => CommunicationStateMachine.PerformanceData;

        #region SHARED DEVICE DATA

        /// <summary>
        /// S/N of Device 
        /// </summary>
        public string SerialNumber
        {
            get => deviceData.SerialNumber;
            set => PropertyHelper.SetProperty(deviceData, nameof(SerialNumber), value);
        }

        /// <summary>
        /// Model number
        /// </summary>
        public string ModelNumber
        {
            get => deviceData.ModelNumber;
            set => PropertyHelper.SetProperty(deviceData ,nameof(ModelNumber), value);
        }

        /// <summary>
        /// DIM Version
        /// </summary>
        public string DimVersion
        {
            get => deviceData.DimVersion;
            set => PropertyHelper.SetProperty(deviceData, nameof(DimVersion), value);
        }

        /// <summary>
        /// The BLE identifier is the identifier communicated in a BLE scanning operation.
        /// (Its really just an alias meant to model the concepts in the BLE world)
        /// </summary>
        public string BleIdentifier
        {
            get => deviceData.BleIdentifier;
            set => PropertyHelper.SetProperty(deviceData, nameof(BleIdentifier), value);
        }

        /// <summary>
        /// RelationshipKey
        /// </summary>
        public string RelationshipKey
        {
            get => deviceData.RelationshipKey;
            set => PropertyHelper.SetProperty(deviceData, nameof(RelationshipKey), value);
        }

        /// <summary>
        /// RelationshipTimestamp
        /// </summary>
        public long RelationshipTimestamp
        {
            get => deviceData.RelationshipTimestamp;
            set => deviceData.RelationshipTimestamp = value;
        }

        /// <summary>
        /// Bonded to phone
        /// </summary>
        public bool Bonded
        {
            get => deviceData.Bonded;
            set => PropertyHelper.SetProperty(deviceData, nameof(Bonded), value);
        }

        /// <summary>
        /// Device battery at ERI
        /// </summary>
        public bool DeviceAtERI
        {
            get => deviceData.DeviceAtERI;
            // The callback publishes DeviceBatteryStatusChangedEvent through eventServices, which
            // is only assigned in Initialize.
            set => PropertyHelper.SetProperty(deviceData, nameof(DeviceAtERI), value, () =>
            {
                eventServices.Publish<DeviceBatteryStatusChangedEvent>(new DeviceBatteryStatusChangedEvent());
            });
        }

        /// <summary>
        /// Is Service App
        /// </summary>
        public bool ServiceApp
        {
            get => deviceData.ServiceApp;
            set => PropertyHelper.SetProperty(deviceData, nameof(ServiceApp), value);
        }

        /// <summary>
        /// Whether a BLE connection is established
        /// </summary>

        public bool ConnectionEstablished => DeviceManager.Instance.State == DeviceManagerState.Connected || DeviceManager.Instance.State == DeviceManagerState.Session;

        /// <summary>
        /// Firmware version
        /// </summary>
        public string FwVersion
        {
            get => deviceData.FwVersion;
            set => PropertyHelper.SetProperty(deviceData, nameof(FwVersion), value);
        }

        /// <summary>
        /// Gets or Sets the type of Cytebex device that is being interfaced with
        /// </summary>
        public ImplantableDeviceType ImplantableDeviceType
        {
            // Stored as an int and cast back without a range check, so an unknown stored number
            // yields an enum value outside the defined members.
            get => (ImplantableDeviceType)deviceData.ImplantableDeviceType;
            set => PropertyHelper.SetProperty(deviceData, nameof(ImplantableDeviceType), (int)value);
        }

        /// <summary>
        /// Authentication Key
        /// </summary>
        public string AuthenticationKey
        {
            get => deviceData.AuthenticationKey;
            set => PropertyHelper.SetProperty(deviceData, nameof(AuthenticationKey), value);
        }

        #endregion

        #region NON SHARED DEVICE DATA

        /// <summary>
        /// These aren't technically Device properties, but its convenient since we have
        /// a communication layer and event access.
        /// - We get notifications on BluetoothEnabledEvent
        /// 
        /// </summary>

        private volatile bool _bluetoothEnabled;

        #endregion

        /// <summary>
        /// Last time we found the backend via network/advertising mechanism
        /// </summary>
        public DateTimeOffset? LastDiscovered { get; set; } = null;

        /// <summary>
        /// Indicates whether bluetooth is enabled
        /// </summary>
        public bool BluetoothEnabled
        {
            get
            {
                return _bluetoothEnabled;
            }
            private set
            {
                // The field is written before logging and publishing so that handlers reading
                // BluetoothEnabled see the new value. The event is published on every set, even
                // when the value is unchanged.
                _bluetoothEnabled = value;
                if (_bluetoothEnabled == true)
                {
                    Log.Info(LogEnum.S0153);
                }
                else
                {
                    Log.Info(LogEnum.S0154);
                }

                // The null check lets InitializeBluetoothLibraries run before Initialize. In that
                // case the state is recorded but no event goes out.
                eventServices?.Publish(new BluetoothStateChangedEvent(_bluetoothEnabled));
            }
        }

        /// <summary>
        /// In Service
        /// </summary>
        public bool InService => CommunicationStateMachine?.InService ?? false;

        /// <summary>
        /// Whether the device is currently available
        /// </summary>
        public bool IsDeviceEntryAvailable => CommunicationStateMachine?.IsDeviceEntryAvailable ?? false;

        /// <summary>
        /// Connection is in progress
        /// </summary>
        public bool ConnectionInProgress { get; set; }

        /// <summary>
        /// Use mock device
        /// </summary>
        public bool MockDeviceInteractions { get; set; }

        public bool MockDeviceAutoAdvertise { get; set; }

        #region EVENT SUBSCRIPTION

        /// <summary>
        /// Event interface for subscribing to events
        /// </summary>
        private IEvent eventServices;

        /// <summary>
        /// Device data access object
        /// </summary>
        private IDeviceDAO deviceDAO;

        /// <summary>
        /// Used when we receive a notification that Bluetooth has been enabled from a user on the device settings
        /// </summary>
        private IRecipient<BluetoothEnabledEvent> bluetoothEnabledEventRecipient;

        /// <summary>
        /// Used when we receive a notification that Bluetooth has been disabled by user from the device settings
        /// </summary>
        private IRecipient<BluetoothDisabledEvent> bluetoothDisabledEventRecipient;

        #endregion

        /// <summary>
        /// Initialize the implantable device manager
        /// </summary>
        /// <param name="mockCommunicationStateMachine"> Mock communication state machine - set only in tests </param>
        public void Initialize(ICommunicationStateMachine mockCommunicationStateMachine = null, bool mockDeviceInteractions = false, bool mockDeviceAutoAdvertise = false, bool isVerboseLogging = true)
        {
            Log.Info(LogEnum.S0018);

            this.mockCommunicationStateMachine = mockCommunicationStateMachine;

            // Same mapping as SetProxyLoggingVerbose: verbose means Trace, otherwise Info.
            if (isVerboseLogging)
            {
                TraceListener.Level = TraceListener.TraceLevel.Trace;
            }
            else
            {
                TraceListener.Level = TraceListener.TraceLevel.Info;
            }

            // Routes the BLE library's trace output into the app log, with repeated device found
            // messages throttled.
            TraceListener.Delegate = new ProxyTraceDelegate();

            // The event service must be fetched before the recipients below are subscribed to it.
            eventServices = ServiceUtil.Get<IEvent>();
            deviceDAO = Repository.Get<IDeviceDAO>();
            deviceData = deviceDAO.DeviceData;
            Log.Info(LogEnum.S0019, args: new[] { deviceData });

            #region BLUETOOTH ENABLED/DISABLED EVENTS

            // Each method group binds to the Receive overload whose parameter matches the event
            // type. Every call to Initialize creates and subscribes a fresh pair of recipients.
            bluetoothEnabledEventRecipient = new EventRecipient<BluetoothEnabledEvent>(Receive);
            bluetoothDisabledEventRecipient = new EventRecipient<BluetoothDisabledEvent>(Receive);

            eventServices.Subscribe(bluetoothEnabledEventRecipient);
            eventServices.Subscribe(bluetoothDisabledEventRecipient);

            #endregion

            MockDeviceInteractions = mockDeviceInteractions;
            MockDeviceAutoAdvertise = mockDeviceAutoAdvertise;
        }

        /// <summary>
        /// Receives BluetoothEnabledEvent published events 
        /// </summary>
        /// <param name="event"> Published event </param>
        private void Receive(BluetoothEnabledEvent @event)
        {
            OnBluetoothEnabled();
        }

        /// <summary>
        /// Receives BluetoothDisabledEvent published events 
        /// </summary>
        /// <param name="event"> Published event </param>
        private void Receive(BluetoothDisabledEvent @event)
        {
            OnBluetoothDisabled();
        }

        /// <summary>
        /// Resets the device if the device is lost, keeping all of the device constants - the serial number, model number and DIM version
        /// </summary>
        public void BondLost()
        {
			deviceDAO.Reset();
        }

        /// <summary>
        /// Start communications with the device in native state
        /// </summary>
        public void StartBluetoothSession(byte[] caPublicKey, SessionAttributes sessionAttributes, AppBluetoothConfig appBluetoothConfig)
        {
			// The first call builds and starts the state machine. Later calls reuse it and only
			// pass new session arguments. When a mock was supplied to Initialize, it is used as
			// is, and the key, attributes and config are not handed to it on that first call.
			if (CommunicationStateMachine == null)
			{
                CommunicationStateMachine = mockCommunicationStateMachine ?? new CommunicationStateMachine(caPublicKey, sessionAttributes, appBluetoothConfig);
                CommunicationStateMachine.Execute();
            }
            else
            {
                CommunicationStateMachine.StartSession(caPublicKey, sessionAttributes, appBluetoothConfig);
            }
		}

        /// <summary>
        /// Starts set up of a communication session with the device.  If the device is not ready
        /// to communicate it will wait until it's ready.  
        /// </summary>
        public void StartWorkflowSession()
        {
            // Does nothing until StartBluetoothSession has created the state machine.
            CommunicationStateMachine?.StartWorkflowSession();
        }

        #region CONNECT/DISCONNECT

        /// <summary>
        /// true means the device library is verbose, false means it isn't
        /// </summary>
        public void SetProxyLoggingVerbose(bool isVerbose)
        {
            if (isVerbose)
            {
                TraceListener.Level = TraceListener.TraceLevel.Trace;
            }
            else
            {
                TraceListener.Level = TraceListener.TraceLevel.Info;
            }

            Log.Info(LogEnum.P0214, args: TraceListener.Level);
        }


        public void Connect(ConnectionConfiguration connectionConfiguration)
        {
            Log.Info(LogEnum.S0022);
            // Throws NullReferenceException if StartBluetoothSession has not run yet.
            CommunicationStateMachine.ConnectToDevice(connectionConfiguration); 
        }


		public void Disconnect(DisconnectReason disconnectReason = DisconnectReason.Normal)
		{
            Log.Info(LogEnum.S0020);
            // Does nothing when no session was ever started.
            CommunicationStateMachine?.Disconnect(disconnectReason);
		}

        /// <summary>
        /// Give the device library the opportunity to serialize it's internal data structures
        /// into the deviceEntry object so can be saved.
        /// </summary>
        public void SerializeDeviceEntry(DeviceEntry deviceEntry)
        {
            Log.Info(LogEnum.S0021);
        }

        /// <summary>
        /// Save device information to persistent store
        /// </summary>
        public System.Threading.Tasks.Task SaveDeviceInformationAsync()
        {
            // The DAO is fetched from the repository here, and this local hides the field of the
            // same name.
            var deviceDAO = Repository.Get<IDeviceDAO>();
            UpdateDeviceData(deviceDAO);
            return deviceDAO.SaveAsync();
        }

        /// <summary>
        /// Save the device information so that it can be restored on the startApp
        /// </summary>
        public void SaveDeviceInformation()
        {
            var deviceDAO = Repository.Get<IDeviceDAO>();
            UpdateDeviceData(deviceDAO);
            deviceDAO.Save();
        }

        #endregion

        #region RECOVER FROM FAILED STATE


        /// <summary>
        /// Call this to recover from a failure
        /// </summary>
        public void RequestBluetoothSessionRestart()
        {
            CommunicationStateMachine?.RequestBluetoothSessionRestart();
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Raised by Platform when the system Bluetooth changes state
        /// and its enabled.
        /// </summary>
        private void OnBluetoothEnabled()
        {
            BluetoothEnabled = true;
            Log.Verify(LogEnum.S0153); 
        }

        /// <summary>
        /// Raised by Platform when the system Bluetooth changes state
        /// and its disabled.  App informs user
        /// </summary>
        private void OnBluetoothDisabled()
        {
            BluetoothEnabled = false;
            Log.Verify(LogEnum.S0154); 
        }

        /// <summary>
        /// Updates the cached device data object with the new state of shared device data and volatile flags.
        /// </summary>
        /// <param name="deviceDAO"></param>
        private void UpdateDeviceData(IDeviceDAO deviceDAO)
        {
            // The values come from this instance's properties, which read the cached deviceData
            // field. They are written into whatever object the given DAO holds.
            var deviceData = deviceDAO.DeviceData;
            deviceData.SerialNumber = SerialNumber;
            deviceData.ModelNumber = ModelNumber;
            deviceData.DimVersion = DimVersion;
            deviceData.BleIdentifier = BleIdentifier;
            deviceData.RelationshipKey = RelationshipKey;
            deviceData.RelationshipTimestamp = RelationshipTimestamp;
            deviceData.Bonded = Bonded;
            deviceData.ServiceApp = ServiceApp;
            deviceData.DeviceAtERI = DeviceAtERI;
            deviceData.ImplantableDeviceType = (int)ImplantableDeviceType;
            deviceData.AuthenticationKey = AuthenticationKey;
        }

        public Device()
        {
            AndroidPlatformService.InitializePlaform();
        }

        /// <summary>
        /// The runtime Bluetooth scan permission exists only from Android 12 (API level S). On
        /// earlier versions it is reported as granted.
        /// </summary>
        public bool HasBluetoothPermission => Build.VERSION.SdkInt < BuildVersionCodes.S || ServiceUtil.Get<IPermissions>().CheckStatus(AppPermission.BluetoothScan) == Cytebex.Platform.Permissions.PermissionStatus.Granted;

        public void InitializeBluetoothLibraries()
        {
            // DefaultAdapter is null on hardware without Bluetooth, which counts as disabled.
            // Assigning through the setter also logs and publishes the state.
            BluetoothEnabled = Android.Bluetooth.BluetoothAdapter.DefaultAdapter?.IsEnabled ?? false;
        }
        #endregion
    }
}
