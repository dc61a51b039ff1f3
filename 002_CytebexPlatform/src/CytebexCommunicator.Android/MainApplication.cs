using Cytebex.Core.Data;
using Cytebex.Core.Event;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Azure;
using Cytebex.Platform.Background;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.Data;
using Cytebex.Platform.File;
using Cytebex.Platform.IMD;
using Cytebex.Platform.IMD.Communication;
using Cytebex.Platform.Localize;
using Cytebex.Platform.Permissions;
using Cytebex.Platform.SystemMonitor;
using Cytebex.Platform.Web;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.Security;
using Cytebex.Platform.Security.Data;
using Cytebex.Shared.CDNService;
using Cytebex.Shared.CertificateRefreshService;
using Cytebex.Shared.CertificateRefreshService.Data;
using Cytebex.Shared.Data;
using Cytebex.Shared.Data.Storage;
using Cytebex.Shared.InAppUpdateService;
using Cytebex.Shared.IoTService;
using Cytebex.Shared.IoTService.Data;
using Cytebex.Shared.IoTService.Handlers;
using Cytebex.Shared.LogUploadService;
using Cytebex.Shared.LogUploadService.Data;
using Cytebex.Shared.LogUploadService.LogListeners;
using Cytebex.Shared.MerlinDotNetService;
using Cytebex.Shared.PushNotificationService;
using Cytebex.Shared.PushNotificationService.Data;
using Cytebex.Shared.SessionRecordService;
using Cytebex.Shared.SessionRecordService.Data;
using Cytebex.Shared.Utilities;
using Newtonsoft.Json.Linq;

namespace Cytebex.Platform
{
    /// <summary>
    /// The app's start: the application class Android creates before any screen.
    /// Registers the services and DAOs the code looks up and joins the parts.
    /// </summary>
    public class MainApplication
    {
        /// <summary>
        /// The app's event bus and Bluetooth receiver live as long as its process, as its singletons do
        /// </summary>
        private static readonly IEvent Events = new MessagingEventProvider();
        private static readonly BluetoothStateReceiver BluetoothStateReceiver = new();

        /// <summary>
        /// A bond lost on the refresh of its credential ends the Bluetooth session as a lost bond does
        /// </summary>
        private static readonly EventRecipient<CertificateRefreshBondLostEvent> BondLostRecipient =
            new(_ => Events.Publish(new BondLostDisconnectEvent()));

        static MainApplication()
        {
            Events.Subscribe(BondLostRecipient);
        }

        /// <summary>
        /// Called once when the app's process starts
        /// </summary>
        public void OnCreate()
        {
            Repository.Init(new ObjectRepository());
            Repository.Register<IEvent>(Events);
            Log.Info(LogEnum.A0000, nameof(OnCreate));
            var settings = ReadSettings();

            Repository.Register<ISecurityDAO>(new SecurityDAO());
            Repository.Register<ISecurity>(Security.Security.SharedInstance);
            Repository.Register<IFileSystem>(new FileSystem());
            FileStorage.SharedInstance.Load();
            Log.Info(LogEnum.A0002, nameof(FileStorage), FileStorage.SharedInstance.InitLog);
            RegisterDAOs();
            var remotePlatformConfig = Repository.Get<IRemotePlatformConfigDAO>();
            if (remotePlatformConfig.RemotePlatformConfigData.ConnectivityCheckURI == Configuration.Configuration.DefaultConnectivityCheckURI)
            {
                // The shipped check address, until the cloud gives another
                remotePlatformConfig.RemotePlatformConfigData.ConnectivityCheckURI = (string)settings["connectivityCheckUri"];
                remotePlatformConfig.Save();
            }

            Repository.Register<IConfiguration>(Configuration.Configuration.SharedInstance);
            Repository.Register<IPermissions>(new Permissions.Permissions());
            Repository.Register<IBackground>(new Background.Background());
            Web.Web.SharedInstance.Initialize(settings["pinnedCertificates"]
                .Select(pin => new PinnedCertificate((string)pin["url"], (string)pin["publicKeyHash"])).ToList(), null);
            Repository.Register<IWeb>(Web.Web.SharedInstance);
            Repository.Register<ISystemMonitor>(SystemMonitor.SystemMonitor.SharedInstance);
            Repository.Register<ILocalize>(Localize.Localize.SharedInstance);
            Repository.Register<IStringLookup>(LocalizedResources.SharedInstance);

            var merlinDotNet = StartCloudServices(settings);
            StartIoT();
            StartDevice();
            StartSessionRecordsAndCertificateRefresh(merlinDotNet, settings);

            var localize = ServiceUtil.Get<ILocalize>();
            localize.SetLocale(localize.GetCurrentCultureInfo());
            ServiceUtil.Get<ISystemMonitor>().CheckSystemAtLaunch();
        }

        private static void StartDevice()
        {
            Repository.Register<IDevice>(Device.SharedInstance);
            Device.SharedInstance.Initialize();
            Device.SharedInstance.InitializeBluetoothLibraries();
            Android.App.Application.Context.RegisterReceiver(BluetoothStateReceiver,
                new Android.Content.IntentFilter(Android.Bluetooth.BluetoothAdapter.ActionStateChanged));
        }

        private static IMerlinDotNet StartCloudServices(JObject settings)
        {
            var merlinDotNet = new MerlinDotNet();
            Repository.Register<IMerlinDotNet>(merlinDotNet);
            Repository.Register<IAzure>(new Azure.Azure());

            CDNService.SharedInstance.SetBearerTokens((string)settings["azureDataUrlBearerToken"],
                settings["prebondingLogUrlBearerTokens"].ToObject<Dictionary<string, string>>());
            CDNService.SharedInstance.SetScopeId((string)settings["scopeId"]);
            InAppUpdateService.SharedInstance.Initialize(merlinDotNet);
            PushNotificationService.SharedInstance.Initialize(merlinDotNet);
            return merlinDotNet;
        }

        private static void StartSessionRecordsAndCertificateRefresh(IMerlinDotNet merlinDotNet, JObject settings)
        {
            SessionRecordService.SharedInstance.Initialize(merlinDotNet);
            Repository.Register<ISessionRecordService>(SessionRecordService.SharedInstance);
            CertificateRefreshService.SharedInstance.Initialize(merlinDotNet, (int)settings["dpsRetryCount"]);
            Repository.Register<ICertificateRefreshService>(CertificateRefreshService.SharedInstance);
        }

        /// <summary>
        /// The app's log lines kept for upload, the IoT hub
        /// service (with the azure id once setup gave one), and the log upload, whose post-bonding uploads show the app's identity
        /// certificate once setup gave one
        /// </summary>
        private static void StartIoT()
        {
            Log.Logging.AddListener(new RemoteLogListener());

            var iotService = IoTService.SharedInstance;
            Repository.Register<IIoTService>(iotService);
            iotService.Initialize(Repository.Get<ICloudDAO>().CloudData.AppConfig?.AzureId, new CloudDataTwinHandler(), new List<IC2DMessageHandler>());

            ServiceUtil.Get<IWeb>().SetClientCertificate(CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate());
            var logUploadService = new LogUploadService();
            Repository.Register<ILogUploadService>(logUploadService);
            logUploadService.Initialize(ServiceUtil.Get<IMerlinDotNet>());
        }

        /// <summary>
        /// The app's settings, shipped with the app
        /// </summary>
        private static JObject ReadSettings()
        {
            using var reader = new StreamReader(Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("appsettings.json").GetAwaiter().GetResult());
            return JObject.Parse(reader.ReadToEnd());
        }

        private static void RegisterDAOs()
        {
            Repository.Register<ISystemDAO>(new SystemDAO());
            Repository.Register<IDeviceDAO>(new DeviceDAO());
            Repository.Register<ICloudDAO>(new CloudDAO());
            Repository.Register<ICloudConfigDataDAO>(new CloudConfigDataDAO());
            Repository.Register<ISharedDAO>(new SharedDAO());
            Repository.Register<IEHDUsageDAO>(new EHDUsageDAO());
            Repository.Register<IPushNotificationDAO>(new PushNotificationDAO());
            Repository.Register<ISessionRecordDAO>(new SessionRecordDAO());
            Repository.Register<ILogUploadDAO>(new LogUploadDAO());
            Repository.Register<IIoTDAO>(new IoTDAO());
            Repository.Register<IMessageQueueDAO>(new MessageQueueDAO());
            Repository.Register<IRemotePlatformConfigDAO>(new RemotePlatformConfigDAO());
            Repository.Register<IPhoneDAO>(new PhoneDAO());
            Repository.Register<ICertificateRefreshDAO>(new CertificateRefreshDAO());
        }
    }
}
