using Cytebex.Core.Data;
using Cytebex.Core.Event;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;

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
        }
    }
}
