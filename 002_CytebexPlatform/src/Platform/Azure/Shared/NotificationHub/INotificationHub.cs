namespace Cytebex.Platform.Azure.Shared.NotificationHub
{
    /// <summary>
    /// Registers the phone's push token with an Azure notification hub
    /// </summary>
    public interface INotificationHub
    {
        /// <returns>true when the hub took the registration</returns>
        bool Register(string notificationHubName, string connectionString, string token, string tag, IRegistrationTemplate[] templates);
    }
}
