/*
 * Persistence contract that exposes push notification data: the token and whether it has been
 * registered.
 */
using Cytebex.Core.Data;

namespace Cytebex.Shared.PushNotificationService.Data;
public interface IPushNotificationDAO : IPersistentDAO
{
    /// <summary>
    /// Get-only here, so code using this interface updates fields on the returned object instead of
    /// replacing it.
    /// </summary>
    public IPushNotificationData PushNotificationData { get; }
}

public interface IPushNotificationData
{
    public bool PushNotificationTokenRegistered { get; set; }
    public string PushNotificationToken { get; set; }
}
