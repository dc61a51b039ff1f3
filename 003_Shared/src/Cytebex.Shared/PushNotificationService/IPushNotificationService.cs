using Cytebex.Platform.Azure;
using Cytebex.Shared.MerlinDotNetService;

namespace Cytebex.Shared.PushNotificationService;
/// <summary>
/// Call Initialize first, since registration goes through the MerlinDotNet service. OnTokenRefresh
/// and RegisterPushNotificationToken both register a token, and IsPushNotificationTokenRegistered
/// reports the outcome. ResetPushNotificationToken belongs to forget-device, because a new token
/// ends the device association at once. Retries and timeouts stay with implementers.
/// </summary>
public interface IPushNotificationService
{
    /// <summary>
    /// Initializes the Service
    /// </summary>
    /// <param name="merlinDotNetService">MerlinDotNet backend Service</param>
    void Initialize(IMerlinDotNet merlinDotNetService);

    /// <summary>
    /// Indicated whether ICM is registered with its Push Notification token
    /// </summary>
    bool IsPushNotificationTokenRegistered { get; }

    /// <summary>
    /// Registers the device with Push Notification using the token obtained on received on this event/callback during the app 
    /// initialization process. Rest of the logic for failure/timeouts/retries is being handled by the implementing classes.
    /// </summary>
    /// <param name="tokenString">Token obtained from Singleton instance of Push Notification (Firebase/APNS)</param>
    void OnTokenRefresh(string tokenString);

    /// <summary>
    /// Registers the device with Push Notification using the token obtained thru.GetToken during the app initialization process. 
    /// Rest of the logic for failure/timeouts/retries is being handled by the implementing classes.
    /// </summary>
    void RegisterPushNotificationToken();

    /// <summary>
    /// Resets the registration token with push notification service, this method is ideally called when user performs
    /// forget device operation. Requesting a new token to be generated will clear the association between the device
    /// and ICM immediately.
    /// </summary>
    void ResetPushNotificationToken();

    /// <summary>
    /// Attach notification hub templates with server response
    /// </summary>
    /// <param name="templates">Registration templates to attach with Azure Notification Hub registration</param>
    void SetNotificationHubTemplates(IRegistrationTemplate[] templates);
}
