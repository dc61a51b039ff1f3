// Stand-in for the Azure Notification Hubs SDK for Android (WindowsAzure.Messaging): a hub that keeps
// the registrations it takes in memory.
namespace WindowsAzure.Messaging
{
    public class Registration
    {
        internal Registration(string notificationHubPath, string pnsHandle, string[] tags)
        {
            NotificationHubPath = notificationHubPath;
            PNSHandle = pnsHandle;
            Tags = tags;
        }

        public string NotificationHubPath { get; }

        public string PNSHandle { get; }

        public string[] Tags { get; }
    }

    public class NotificationHub
    {
        private static readonly List<Registration> Kept = new();
        private readonly string notificationHubPath;

        public NotificationHub(string notificationHubPath, string connectionString, Android.Content.Context context)
        {
            if (string.IsNullOrEmpty(notificationHubPath) || string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentException("A notification hub path and connection string are required");
            }

            this.notificationHubPath = notificationHubPath;
        }

        public Registration Register(string pnsHandle, params string[] tags)
        {
            var registration = new Registration(notificationHubPath, pnsHandle, tags);
            lock (Kept)
            {
                Kept.RemoveAll(r => r.NotificationHubPath == notificationHubPath && r.PNSHandle == pnsHandle);
                Kept.Add(registration);
            }

            return registration;
        }
    }
}
