// Stand-in for the Azure Notification Hubs SDK for Android (WindowsAzure.Messaging): a hub that takes the app's
// registrations; the app only learns that one was made.
namespace WindowsAzure.Messaging
{
    public class Registration
    {
    }

    public class NotificationHub
    {
        public NotificationHub(string notificationHubPath, string connectionString, Android.Content.Context context)
        {
            if (string.IsNullOrEmpty(notificationHubPath) || string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentException("A notification hub path and connection string are required");
            }
        }

        public Registration Register(string pnsHandle, params string[] tags)
        {
            return new Registration();
        }
    }
}
