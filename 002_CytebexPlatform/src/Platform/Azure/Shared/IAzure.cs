using Cytebex.Platform.Azure.Shared.NotificationHub;

namespace Cytebex.Platform.Azure
{
    /// <summary>
    /// The Azure services the app talks to from the phone
    /// </summary>
    public interface IAzure
    {
        INotificationHub NotificationHub { get; }
    }
}
