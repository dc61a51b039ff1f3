using Cytebex.Core.Logging;
using Cytebex.Platform.Azure.Shared.NotificationHub;

namespace Cytebex.Platform.Azure
{
    /// <summary>
    /// Android implementation over the Azure Notification Hubs SDK: the token is registered with the tag
    /// </summary>
    public class NotificationHub : INotificationHub
    {
        public bool Register(string notificationHubName, string connectionString, string token, string tag, IRegistrationTemplate[] templates)
        {
            try
            {
                var hub = new WindowsAzure.Messaging.NotificationHub(notificationHubName, connectionString, Android.App.Application.Context);
                return hub.Register(token, tag) != null;
            }
            catch (Exception ex)
            {
                Log.Exception("Notification hub registration failed", ex, nameof(Register));
                return false;
            }
        }
    }
}
