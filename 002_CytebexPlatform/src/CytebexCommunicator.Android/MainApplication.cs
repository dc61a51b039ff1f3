using Cytebex.Core.Data;
using Cytebex.Core.Event;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.File;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.Security;
using Cytebex.Platform.Security.Data;
using Cytebex.Shared.Data;
using Cytebex.Shared.Data.Storage;
using Cytebex.Shared.IoTService.Data;
using Cytebex.Shared.LogUploadService.Data;
using Cytebex.Shared.PushNotificationService.Data;
using Cytebex.Shared.SessionRecordService.Data;

namespace Cytebex.Platform
{
    /// <summary>
    /// The app's start: the application class Android creates before any screen.
    /// Registers the services and DAOs the code looks up and joins the parts.
    /// </summary>
    public class MainApplication
    {
        /// <summary>
        /// Called once when the app's process starts
        /// </summary>
        public void OnCreate()
        {
            Repository.Init(new ObjectRepository());
            Repository.Register<IEvent>(new MessagingEventProvider());
            Log.Info(LogEnum.A0000, nameof(OnCreate));

            Repository.Register<ISecurityDAO>(new SecurityDAO());
            Repository.Register<ISecurity>(Security.Security.SharedInstance);
            Repository.Register<IFileSystem>(new FileSystem());
            FileStorage.SharedInstance.Load();
            Log.Info(LogEnum.A0002, nameof(FileStorage), FileStorage.SharedInstance.InitLog);
            RegisterDAOs();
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
        }
    }
}
