/*
 * Keeps this device's push notification token and its registered flag in the repository-held
 * PushNotificationData, and registers the token either through the server token-refresh endpoint
 * or directly with the notification hub. OnTokenRefresh stores a changed token, clears the flag
 * and starts registration. ResetPushNotificationToken only clears the flag. Registration runs on a
 * fire-and-forget task, guarded by an in-progress flag under a lock, so at most one registration
 * runs at a time and overlapping calls return at once. Initialize supplies the service used on the
 * endpoint path, and SetNotificationHubTemplates supplies the templates passed to the hub.
 */
using System;
using System.Net;
using System.Threading;
using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Azure;
using Cytebex.Platform.Azure.Shared.NotificationHub;
using Cytebex.Shared.CertificateRefreshService;
using Cytebex.Shared.Data;
using Cytebex.Shared.MerlinDotNetService;
using Cytebex.Shared.PushNotificationService.Data;
using Cytebex.Shared.Utilities;
using Newtonsoft.Json;
using TaskUtil = Cytebex.Core.Extensions.TaskUtil;

namespace Cytebex.Shared.PushNotificationService
{
	/// <summary>Interface to fetch PushNotificationService instance</summary>
	public class PushNotificationService : IPushNotificationService
	{
	    /// <summary>Singleton</summary>
		private static Lazy<IPushNotificationService> instance = new Lazy<IPushNotificationService>(() => new PushNotificationService(), LazyThreadSafetyMode.PublicationOnly);

		/// <summary>shared instance</summary>
		public static IPushNotificationService SharedInstance
		{
			// PublicationOnly means that concurrent first reads may each construct an instance,
			// but only one is kept and returned to every caller.
			get { return instance.Value; }
		}

	    /// <summary>
	    /// Used only on the direct hub path. Up to 10 attempts are made, with a 3000 ms sleep after
	    /// each failure, so 10 failures add 30 seconds of sleeping.
	    /// </summary>
	    public const int PushNotificationRegistrationRetryCount = 10;
	    public const int PushNotificationRegistrationRetryDelay = 3000; //in milliseconds

        /// <summary>Has the push notification token of this device been registered?</summary>
		public bool IsPushNotificationTokenRegistered
		{
			// Read from the repository on every access, so it reflects OnTokenRefresh,
			// ResetPushNotificationToken and successful registrations.
			get { return Repository.Get<IPushNotificationDAO>().PushNotificationData.PushNotificationTokenRegistered; }
		}

	    /// <summary>
	    /// Protects only the check and update of registrationInProgress. The registration work
	    /// itself runs outside the lock.
	    /// </summary>
	    private readonly object pushNotificationRegistrationLock = new object();
	    private bool registrationInProgress;

	    /// <summary>Platform-specific supporting templates for push notification service</summary>
	    private IRegistrationTemplate[] notificationHubTemplates;

	    /// <summary>
	    /// Set by Initialize and used only by RefreshPushNotificationToken.
	    /// </summary>
	    private IMerlinDotNet merlinDotNetService;

        public void Initialize(IMerlinDotNet merlinDotNetService)
        {
            this.merlinDotNetService = merlinDotNetService;
        }

        /// <summary>
        /// Stored as given and handed to NotificationHub.Register on each direct attempt.
        /// </summary>
        public void SetNotificationHubTemplates(IRegistrationTemplate[] templates)
        {
            notificationHubTemplates = templates;
        }
        
		/// <summary>Alerts the server that a notification token has been refreshed</summary>
		/// <param name="tokenString">new value of the token</param>
		public void OnTokenRefresh(string tokenString)
		{
			var pushNotificationDAO = Repository.Get<IPushNotificationDAO>();
			var notificationData = pushNotificationDAO.PushNotificationData;

			Log.Info(LogEnum.C0734, args: new object[] { notificationData.PushNotificationToken, tokenString });

			// A null or empty token, or one equal to the stored token, does nothing, so repeated
			// callbacks with the same token do not start another registration.
			if (!string.IsNullOrEmpty(tokenString)
				&& !tokenString.Equals(notificationData.PushNotificationToken, StringComparison.InvariantCulture))
			{
				// Save the token.
				Log.Info(LogEnum.C0053, args: new object[] { tokenString });
				notificationData.PushNotificationToken = tokenString;
				// Clearing the flag lets RegisterPushNotificationToken proceed. If registration
				// fails, the new token stays marked unregistered.
				notificationData.PushNotificationTokenRegistered = false;
				// The save is started without awaiting, and registration begins right after it.
				pushNotificationDAO.SaveAsync();

				RegisterPushNotificationToken();
			}
		}

		/// <summary>Marks the push notification token as not registered</summary>
		public void ResetPushNotificationToken()
		{
			// Keeps the token and starts no registration. The next RegisterPushNotificationToken
			// call will try again because the flag is false.
			var pushNotificationDAO = Repository.Get<IPushNotificationDAO>();
			pushNotificationDAO.PushNotificationData.PushNotificationTokenRegistered = false;
			pushNotificationDAO.Save();
		}

		/// <summary>Attempts to register the push notification token with both the Microsoft NotificationHub
		/// (for the OS to send push notifications) and with the AzureIoTHub (for the server to know about
		/// the device).</summary>
		/// <remarks>If this fails, it will be re-attempted later by DailySynchronizer.CheckPushNotificationToken()</remarks>
		public void RegisterPushNotificationToken()
		{
		    // The check and the set happen under one lock, so two callers cannot both start a
		    // task. A second caller returns immediately and nothing is queued.
		    lock (pushNotificationRegistrationLock)
		    {
		        if (registrationInProgress)
		        {
		            return;
		        }
		        registrationInProgress = true;
		    }

		    // The caller returns before registration finishes. The only lasting result is the
		    // saved registered flag.
		    TaskUtil.FireAndForget(() =>
		    {
		        // The finally block clears the in-progress flag on every exit, including the early
		        // return for a missing AzureId and any exception, so later calls are not shut out.
		        try
		        {
		            var cloudDAO = Repository.Get<ICloudDAO>();
		            var cloudData = cloudDAO.CloudData;
		            var appConfig = cloudData.AppConfig;

		            // Both registration paths need AzureId: the hub registration passes it, and
		            // the refresh parameters include it.
		            if (appConfig == null || string.IsNullOrEmpty(appConfig.AzureId))
		            {
		                Log.Error(LogEnum.C0336);
		                return;
		            }

		            // Get the update PN registration service parameters
		            var azure = ServiceUtil.Get<IAzure>();
		            var pnDAO = Repository.Get<IPushNotificationDAO>();
		            var pnData = pnDAO.PushNotificationData;
		            var notificationHubConfig = Repository.Get<ICloudDAO>().CloudData.AzureConfig.NotificationHubConfig;
		            var notificationHubName = notificationHubConfig.NotificationHubName;
		            // Only whether this URL is present matters here. A non-empty value selects the
		            // server endpoint path with a single attempt. An empty value selects direct
		            // hub registration with retries.
		            var pnTokenRefreshUrl = Repository.Get<ICloudDAO>().CloudData.AppConfig?.ServerEnvironmentData?.PushNotificationTokenRefresh;
		            Log.Verify(LogEnum.C1718, args: new object[] { string.IsNullOrEmpty(notificationHubConfig.NotificationHubConnectionString) ? "<empty>" : "<set>" });
		            
		            // A token that is already registered leads to no action.
		            if (!pnData.PushNotificationTokenRegistered)
		            {
		                if (!string.IsNullOrEmpty(pnData.PushNotificationToken))
		                {
		                    Log.Info(LogEnum.C1735, args: new object[] { pnData.PushNotificationToken });
		                    bool success = false;
		                    // Snapshot of the token being registered, compared again once the
		                    // attempt ends.
		                    var registeredToken = pnData.PushNotificationToken;

		                    if (!string.IsNullOrEmpty(pnTokenRefreshUrl))
		                    {
		                        Log.Info(LogEnum.C1791);

		                        // Get the necessary headers validation credential
		                        var patientAppIdentityRecordX509 = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate();

		                        // Three preconditions are checked in order: the device is paired,
		                        // a certificate exists, and it has not expired. Each failure logs
		                        // and leaves success false.
		                        if (!Repository.Get<ISharedDAO>().IsPaired)
		                        {
		                            Log.Info(LogEnum.C1793);
		                        }
		                        else if (patientAppIdentityRecordX509 == null)
		                        {
		                            Log.Info(LogEnum.C1789);
		                        }
		                        else if (CredentialRetriever.IsExpired(patientAppIdentityRecordX509.NotAfter))
		                        {
		                            Log.Info(LogEnum.C1790);
		                            // An expired certificate starts a background refresh, but this
		                            // attempt still fails and the token stays unregistered until a
		                            // later call.
		                            TaskUtil.FireAndForget(() => ServiceUtil.Get<ICertificateRefreshService>().RefreshPatientAppIdentityRecordAsync().GetAwaiter().GetResult());
		                        }
		                        else
		                        {
		                            Log.Info(LogEnum.C1787);
		                            // The only attempt on this path, with no retry loop.
		                            success = RefreshPushNotificationToken();
		                        }
                            }
		                    else
		                    {
		                        Log.Debug(LogEnum.C1788);
		                        for (int attempt = 1; attempt <= PushNotificationRegistrationRetryCount; attempt++)
		                        {
		                            Log.Debug(LogEnum.C0054, args: new object[] { attempt });
		                            success = azure.NotificationHub.Register(
		                                notificationHubName,
		                                notificationHubConfig.NotificationHubConnectionString,
		                                pnData.PushNotificationToken,
		                                appConfig.AzureId,
		                                notificationHubTemplates
		                            );
		                            if (success)
		                            {
		                                break;
		                            }

		                            // The sleep also follows the tenth failed attempt before the
		                            // loop ends.
		                            Thread.Sleep(TimeSpan.FromMilliseconds(PushNotificationRegistrationRetryDelay));
		                        }
		                    }

		                    // If pnData's token no longer matches the snapshot, the success
		                    // belongs to the old token. For example, if "A" was registered and the
		                    // token is now "B", the flag stays false.
		                    if (success && registeredToken.Equals(pnData.PushNotificationToken, StringComparison.InvariantCulture))
		                    {
		                        Log.Info(LogEnum.C0735);
		                        pnData.PushNotificationTokenRegistered = true;
		                        pnDAO.Save();
		                    }
		                }
		                else
		                {
		                    Log.Error(LogEnum.C0335);
		                }
		            }
		        }
		        finally
		        {
		            lock (pushNotificationRegistrationLock)
		            {
		                registrationInProgress = false;
		            }
		        }
		    });
		}

		/// <summary>Register the push notification token if it does not
		/// exist in the remote service.</summary>
		/// <returns><c>true</c>, if push notification token was registered, <c>false</c> otherwise.</returns>
		private bool RefreshPushNotificationToken()
		{
		    // Built outside the try, so an exception here reaches the registration task, whose
		    // finally still clears the in-progress flag.
		    var requestParameters = GetPNTokenRefreshParameters();
		    var result = false;
		    
		    try
		    {
                // The parameters are serialized to JSON and then passed through the Utf8Encode and
                // Base64Encode extensions.
                var serializedRefreshParameter = JsonConvert.SerializeObject(requestParameters).ToString().Utf8Encode().Base64Encode();
                Log.Verify(LogEnum.C1792, args: new object[] { serializedRefreshParameter });
                // Blocks on the async call, which runs on the background registration task.
                var serviceResponse = merlinDotNetService.RefreshPushNotificationTokenAsync(serializedRefreshParameter).GetAwaiter().GetResult();
                // A null response and any status other than 200 both leave the result false.
                if (serviceResponse != null)
                {
				    if (serviceResponse.ResponseCode == HttpStatusCode.OK)
				    {
				        Log.Verify(LogEnum.C1794, args: new object[] { serviceResponse.ResponseObject, serviceResponse.ResponseCode });
				        result = true;
				    }
				    else
				    {
				        Log.Verify(LogEnum.C1785, args: new object[] { serviceResponse.ResponseObject, serviceResponse.ResponseCode });
				    }
				}
				else
				{
				    Log.Verify(LogEnum.C1786);
				}
            }
            catch (Exception ex)
            {
                // Any exception is logged and treated as a failed registration.
                Log.Exception("Exception sending push notification token Refresh", ex);
            }

		    return result;
		}

        private PushNotificationTokenRefreshParameters GetPNTokenRefreshParameters()
        {
            var cloudDAO = Repository.Get<ICloudDAO>();
            var sharedDAO = Repository.Get<ISharedDAO>();
            var pnDAO = Repository.Get<IPushNotificationDAO>();
            var configurationService = ServiceUtil.Get<Platform.Configuration.IConfiguration>();
            var notificationHubConfig = Repository.Get<ICloudDAO>().CloudData.AzureConfig.NotificationHubConfig;
            long userRecordId = Repository.Get<ISharedDAO>().UserRecordId;

            // Unix milliseconds do not depend on the offset, so DateTimeOffset.Now gives the same
            // AppTime as UtcNow.
            return new PushNotificationTokenRefreshParameters
            {
                AzureId = cloudDAO.CloudData.AppConfig?.AzureId,
                AppTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                PushNotificationDeviceToken = pnDAO.PushNotificationData.PushNotificationToken,
                OsName = configurationService.MobileDeviceOSName,
                NotificationHubName = notificationHubConfig.NotificationHubName,
                UserRecordId = userRecordId
            };
        }

    }
}
