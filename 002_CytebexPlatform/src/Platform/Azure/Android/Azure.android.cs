using Cytebex.Platform.Azure.Shared.NotificationHub;

namespace Cytebex.Platform.Azure
{
    public class Azure : IAzure
    {
        public INotificationHub NotificationHub { get; } = new NotificationHub();
    }
}
