/*
 * Connects this device to an Azure IoT Hub with an X.509 certificate, after the hub URL has been
 * obtained from the Device Provisioning Service and saved. Outgoing app life events are wrapped in
 * a signed envelope, encrypted and written as files to a local folder; SendPendingMessagesAsync
 * later sends them in file-name order and deletes each once it is sent. Events stamped before an
 * AzureId is known go to the message queue DAO with a placeholder id, and EnqueueQueuedMessages
 * rewrites them into files once the id is set. Incoming cloud-to-device messages go to the handler
 * matching their "type" property, and device twin desired properties go to the twin handler. The
 * device client, ConnectionStatus and two semaphores are shared by all paths, and Initialize must
 * run before connecting, sending or counting messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Core;
using Cytebex.Core.Data;
using Cytebex.Core.Event;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Background;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.File;
using Cytebex.Platform.Security;
using Cytebex.Shared.Data;
using Cytebex.Shared.IoTService.Data;
using Cytebex.Shared.IoTService.Handlers;
using Cytebex.Shared.IoTService.Messages;
using Cytebex.Shared.LogUploadService;
using Cytebex.Shared.Messages;
using Cytebex.Shared.Utilities;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Message = Cytebex.Shared.IoTService.Messages.Message;

namespace Cytebex.Shared.IoTService
{
    /// <summary>
    /// The platform specific class which handles connection to the IoT hub and receiving messages from said hub.
    /// </summary>
    public class IoTService : IIoTService
    {
        /// <summary>
        /// Marks an event whose Azure id was not known when it was stamped. EnqueueAsync routes
        /// such events to the message queue DAO, EnqueueQueuedMessages swaps this text for the real
        /// AzureId, and SendMessageAsync replaces it before sending.
        /// </summary>
        private const string AzureIdPlaceHolder = "INSERT_AZURE_ID_HERE";

        /// <summary>
        /// Shared instance.
        /// </summary>
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
        public static IIoTService SharedInstance => instance.Value;

        /// <summary>
        /// Serializes ConnectAsync and DisconnectAsync so only one open or close of the device
        /// client runs at a time. SendPendingMessagesAsync takes this semaphore through
        /// ConnectAsync and DisconnectAsync while it already holds iotMessageSemaphore, so any new
        /// code needing both should take them in that same order.
        /// </summary>
        private readonly SemaphoreSlim iotConnectionSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes enqueueing, the pending-file flush and direct sends. SemaphoreSlim is not
        /// reentrant, so code holding it must not call EnqueueAsync, the public SendMessageAsync or
        /// SendPendingMessagesAsync, which would wait on it again.
        /// </summary>
        private readonly SemaphoreSlim iotMessageSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards only _connectionStatus, through the ConnectionStatus property.
        /// </summary>
        private readonly object deviceClientLock = new object();

        /// <summary>
        /// Created once in the constructor, so the same delegate is registered with every device
        /// client that ConnectAsync creates.
        /// </summary>
        private readonly ReceiveMessageCallback receiveMessageHandler;

        /// <summary>
        /// Matched by their Type against the "type" property of each incoming cloud-to-device
        /// message; the first match handles it.
        /// </summary>
        private IEnumerable<IC2DMessageHandler> messageHandlers;
        /// <summary>
        /// Receives parsed desired properties, both from live twin updates and from the full twin
        /// fetched on each Connected status.
        /// </summary>
        private IDeviceTwinHandler deviceTwinHandler;

        /// <summary>
        /// These four services stay null until Initialize resolves them; ConnectAsync,
        /// SendPendingMessagesAsync and PendingMessageCount use them directly.
        /// </summary>
        private IConfiguration configurationService;
        private IEvent eventService;
        private IFileSystem fileSystem;
        private ISecurity securityService;

        /// <summary>
        /// Volatile because ConnectAsync and CloseAsync replace it while SDK callbacks and send
        /// paths read it from other threads. It is null when no client is open.
        /// </summary>
        private volatile DeviceClient deviceClient;
        /// <summary>
        /// Non-null only while ConnectAsync waits for the first status report.
        /// HandleConnectionStatusChanges completes it, and ConnectAsync clears it in its finally
        /// block.
        /// </summary>
        private volatile TaskCompletionSource<ConnectionStatus> connectionCompletionSource;

        /// <summary>
        /// Holds this service's own ConnectionStatus enum, mapped from the SDK status in
        /// HandleConnectionStatusChanges.
        /// </summary>
        private ConnectionStatus _connectionStatus;

        /// <summary>
        /// Initializes a new instance of the <see cref="IoTService" /> class.
        /// </summary>
        public IoTService()
        {
            // The method group is bound once here so the same callback instance is reused on every
            // connect.
            this.receiveMessageHandler = ReceiveC2DMessageAsync;
        }

        /// <summary>
        /// Written by the SDK status callback and DisconnectAsync and read by the send and twin
        /// paths, so both accessors take deviceClientLock.
        /// </summary>
        public ConnectionStatus ConnectionStatus
        {
            get
            {
                lock (this.deviceClientLock)
                {
                    return this._connectionStatus;
                }
            }

            set
            {
                lock (this.deviceClientLock)
                {
                    this._connectionStatus = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the azureId received from App Registration.
        /// </summary>
        public string AzureId { get; set; }

        /// <summary>
        /// Each top-level file in the app life events folder is one encrypted message waiting to be
        /// sent. Messages still held in the message queue DAO under the placeholder id are not
        /// counted until EnqueueQueuedMessages writes them out.
        /// </summary>
        public int PendingMessageCount => this.fileSystem.LocalStorage.GetFolder(FileSystem.AppLifeEventsFolderName).GetFiles("*", SearchOption.TopDirectoryOnly).Count;

        /// <summary>
        /// Initializes the IoT Service.
        /// </summary>
        public void Initialize(string azureId, IDeviceTwinHandler deviceTwinHandler, IEnumerable<IC2DMessageHandler> messageHandlers)
        {
            // Services are resolved here rather than in the constructor. Calling Initialize again
            // replaces them, and replaces the handlers and AzureId too.
            this.configurationService = ServiceUtil.Get<IConfiguration>();
            this.eventService = ServiceUtil.Get<IEvent>();
            this.fileSystem = ServiceUtil.Get<IFileSystem>();
            this.securityService = ServiceUtil.Get<ISecurity>();
            this.AzureId = azureId;

            this.deviceTwinHandler = deviceTwinHandler;
            this.messageHandlers = messageHandlers;
        }

        /// <summary>
        /// Provisions the IoT Hub device.
        /// </summary>
        public async Task<bool> ProvisionDeviceAsync(string dpsEndpoint, X509Certificate2 pirCertificate, string scopeId, string serverRegion, int retryCount)
        {
            // Each required input is checked in turn, and a missing one returns false without
            // contacting the provisioning service.
            if (string.IsNullOrEmpty(dpsEndpoint))
            {
                Log.Error(LogEnum.C1389, nameof(ProvisionDeviceAsync));

                return false;
            }

            if (pirCertificate == null)
            {
                Log.Error(LogEnum.C1382, nameof(ProvisionDeviceAsync));

                return false;
            }

            if (string.IsNullOrEmpty(scopeId))
            {
                Log.Error(LogEnum.C1387, nameof(ProvisionDeviceAsync));

                return false;
            }

            // ServerRegion is set on the object returned by Clone, not on CurrentPhoneData, and
            // only the clone is serialized as the registration payload.
            IPhoneData phoneData = Repository.Get<IPhoneDAO>().CurrentPhoneData;
            phoneData = phoneData.Clone();
            phoneData.ServerRegion = serverRegion;
            // Serialized with null properties left out. An empty string means serialization threw
            // a JsonException, which is treated as a provisioning failure.
            string phoneDataAsString = GetCurrentPhoneDataAsString(phoneData);

            if (string.IsNullOrEmpty(phoneDataAsString))
            {
                Log.Error(LogEnum.P0332, nameof(ProvisionDeviceAsync));

                return false;
            }

            var didSucceed = false;

            Log.Verify(LogEnum.C1471, nameof(ProvisionDeviceAsync), serverRegion); // Server Region

            // The static overload calls RegisterAsync up to retryCount times and returns an empty
            // string when no hub was assigned. A retryCount of 0 or less makes no attempts and
            // ends on the failure path.
            string iotHubUrl = await ProvisionDeviceAsync(dpsEndpoint, scopeId, pirCertificate, phoneDataAsString, retryCount).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(iotHubUrl))
            {
                // The assigned hub URL is saved here, and ConnectAsync reads it back.
                IIoTDAO iotDAO = Repository.Get<IIoTDAO>();
                iotDAO.Url = iotHubUrl;
                iotDAO.Save();

                didSucceed = true;
            }
            else
            {
                Log.Info(LogEnum.C1380, nameof(ProvisionDeviceAsync)); // Failed Provisioning

                // The automatic log upload runs in the background and is not awaited, so this
                // method returns false at once.
                TaskUtil.FireAndForget(() => { ServiceUtil.Get<ILogUploadService>().UploadAsync( true, UploadType.Automatic ).GetAwaiter().GetResult(); });
            }

            return didSucceed;
        }

        /// <summary>
        /// Connects to the IoT Hub.
        /// </summary>
        /// <param name="azureId">The Azure Id.</param>
        /// <param name="x509Certificate">The X509 certificate.</param>
        /// <returns>The resulting connection status.</returns>
        public async Task<ConnectionStatus> ConnectAsync(string azureId, X509Certificate2 x509Certificate)
        {
            // These early checks return Disconnected without touching the device client or waiting
            // on the semaphore.
            ConnectivityStatus connectivity = this.configurationService.GetConnectivityStatus();

            if (connectivity == ConnectivityStatus.Disconnected)
            {
                Log.Error(LogEnum.C0817, nameof(ConnectAsync)); // Network access unavailable. Suspend connection.
                return ConnectionStatus.Disconnected;
            }

            if (string.IsNullOrEmpty(azureId))
            {
                Log.Error(LogEnum.C1385, nameof(ConnectAsync));

                return ConnectionStatus.Disconnected;
            }

            if (x509Certificate == null)
            {
                Log.Error(LogEnum.C1388, nameof(ConnectAsync));

                return ConnectionStatus.Disconnected;
            }

            // An empty URL means ProvisionDeviceAsync has not yet saved an assigned hub.
            string iotHubUrl = Repository.Get<IIoTDAO>().Url;

            if (string.IsNullOrEmpty(iotHubUrl))
            {
                Log.Error(LogEnum.C1386, nameof(ConnectAsync));

                return ConnectionStatus.Disconnected;
            }

            // This value is returned unchanged if an exception is thrown before a status is
            // reported. It is read before the semaphore is taken.
            ConnectionStatus connectionStatus = this.ConnectionStatus;
            try
            {
                await this.iotConnectionSemaphore.WaitAsync().ConfigureAwait(false);
                // Checked again after the semaphore is acquired, because another caller may have
                // connected while this one waited. Any status other than Disconnected, including
                // DisconnectedRetrying, is returned as is, and no new client is created.
                if (this.ConnectionStatus != ConnectionStatus.Disconnected)
                {
                    Log.Debug(LogEnum.S0217, nameof(ConnectAsync), this.ConnectionStatus);

                    return this.ConnectionStatus;
                }

                Log.Verify(LogEnum.C0031, nameof(ConnectAsync), iotHubUrl, azureId);

                // Any earlier client is closed and disposed first. CloseAsync also sets the field
                // to null.
                await this.CloseAsync().ConfigureAwait(false);

                // A fresh completion source must exist before OpenAsync, because the status
                // callback fired during opening posts its first status into it.
                this.connectionCompletionSource = new TaskCompletionSource<ConnectionStatus>();

                // The security provider and authentication object exist only for the Create call
                // and are disposed when it returns.
                using (var securityProvider = new SecurityProviderX509Certificate(x509Certificate))
                using (var authentication = new DeviceAuthenticationWithX509Certificate(azureId, securityProvider.GetAuthenticationCertificate(), null))
                {
                    this.deviceClient = DeviceClient.Create(iotHubUrl, authentication);
                }

                // All callbacks are registered before OpenAsync so the first status change, twin
                // updates and messages that arrive during opening reach them.
                this.deviceClient.SetConnectionStatusChangesHandler(this.HandleConnectionStatusChanges);
                await this.deviceClient.SetDesiredPropertyUpdateCallbackAsync(this.OnDesiredPropertyUpdatedAsync, null).ConfigureAwait(false);

                await this.deviceClient.SetReceiveMessageHandlerAsync(this.receiveMessageHandler, this.deviceClient).ConfigureAwait(false);
                await this.deviceClient.OpenAsync().ConfigureAwait(false);

                // The result is whatever first status HandleConnectionStatusChanges reports. This
                // can be Connected, Disconnected or DisconnectedRetrying, and with Connected it is
                // reported only after the twin has been synchronized.
                connectionStatus = await this.connectionCompletionSource.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // On an exception the method returns the status read before the semaphore was
                // taken.
                Log.Exception("Failed to connect to IoT Hub", ex);
            }
            finally
            {
                // Cleared so that later status changes, such as reconnects, no longer try to
                // complete this connect attempt.
                this.connectionCompletionSource = null;
                this.iotConnectionSemaphore.Release();
            }

            return connectionStatus;
        }

        /// <summary>
        /// Disconnects from the IoT Hub.
        /// </summary>
        public async Task DisconnectAsync()
        {
            Log.Info(LogEnum.C1390, nameof(DisconnectAsync)); // Disconnecting IoT Client

            // Waits for any connect in progress to finish before closing.
            await this.iotConnectionSemaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                // With no client, nothing is closed and ConnectionStatus is left as it is.
                if (this.deviceClient != null)
                {
                    Log.Debug(LogEnum.C1390, nameof(DisconnectAsync)); // Disconnecting IoT Client

                    await this.CloseAsync().ConfigureAwait(false);

                    // Set here directly because CloseAsync only nulls the client and does not
                    // update the status.
                    this.ConnectionStatus = ConnectionStatus.Disconnected;

                    Log.Verify(LogEnum.P0206, nameof(DisconnectAsync)); // DISCONNECTED from IoT Hub!
                }
            }
            finally
            {
                this.iotConnectionSemaphore.Release();
            }
        }

        /// <summary>
        /// Adds an App Life Event to be sent to IoT Hub.
        /// </summary>
        /// <param name="appLifeEvent">The app life event.</param>
        /// <param name="userRecordId">The user record Id.</param>
        /// <param name="cloudVerificationId">If specified, it will be used to overwrite the id that was provided for the Cloud Verification Request, allowing our backend to correlate the two messages.</param>
        /// <returns>Task containing result of the operation.</returns>
        public async Task<bool> EnqueueAsync(IAppLifeEvent appLifeEvent, long userRecordId, string? cloudVerificationId = null)
        {
            if (appLifeEvent == null)
            {
                Log.Error(LogEnum.C1422, nameof(EnqueueAsync)); //"Trying to send a message with null contents."

                return false;
            }

            bool enqueued = false;

            // The placeholder is stamped when the service has no AzureId yet, and that choice
            // decides the storage route below.
            appLifeEvent.AzureId = string.IsNullOrEmpty(this.AzureId) ? AzureIdPlaceHolder : this.AzureId;

            // A UserRecordId already set on the event is kept; the argument is used only when the
            // event has 0.
            if (appLifeEvent.UserRecordId == 0)
            {
                appLifeEvent.UserRecordId = userRecordId;
            }

            (string serializedALE, string iotFileName) = CreateSerializedMessage(appLifeEvent, cloudVerificationId);

            // Both values are null only when CreateSerializedMessage caught a
            // JsonSerializationException.
            if (serializedALE == null && iotFileName == null)
            {
                return false;
            }

            try
            {
                await this.iotMessageSemaphore.WaitAsync().ConfigureAwait(false);

                // Events without a real id are stored in the message queue DAO under their file
                // name. EnqueueQueuedMessages moves them into the files folder once AzureId is
                // set.
                if (AzureIdPlaceHolder.Equals(appLifeEvent.AzureId, StringComparison.Ordinal))
                {
                    IMessageQueueDAO dao = Repository.Get<IMessageQueueDAO>();
                    dao.AddSerializedMessage(iotFileName, serializedALE);
                    dao.Save();

                    Log.Info(LogEnum.C1405, nameof(EnqueueAsync), appLifeEvent.Type); //Added {0} IoTHub message to queue for retry on enrollment completion.

                    enqueued = true;
                }
                else
                {
                    // Otherwise the envelope is encrypted and written straight to the files
                    // folder. The result is true when the file write returned a non-empty value.
                    enqueued = this.PersistIoTHubMessage(serializedALE, iotFileName);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and false is returned, and the semaphore is still released
                // in finally.
                Log.Exception("Serializing message failed Event=" + appLifeEvent.ToString() + " FileName=" + iotFileName, ex);
            }
            finally
            {
                this.iotMessageSemaphore.Release();
            }

            return enqueued;
        }

        /// <summary>
        /// Adds an IoTHub message to be sent once the application is able to connect which will occur after enrollment.
        /// </summary>
        /// <param name="appLifeEvent">The app life event.</param>
        /// <param name="cloudVerificationId">If specified, it will be used to overwrite the id that was provided for the Cloud Verification Request, allowing our backend to correlate the two messages.</param>
        /// <returns>Task containing result of the operation.</returns>
        public async Task<bool> EnqueueAndSendAsync(IAppLifeEvent appLifeEvent, long userRecordId, string? cloudVerificationId = null)
        {
            // On success the message is already stored, so a later false from this method means
            // "not sent yet", not "lost".
            bool result = await this.EnqueueAsync(appLifeEvent, userRecordId, cloudVerificationId).ConfigureAwait(false);

            if (result)
            {
                ConnectivityStatus connectivityStatus = this.configurationService.GetConnectivityStatus();

                // Only Wifi or Cellular triggers a send. Any other status returns false and leaves
                // the message queued. The send result covers every pending file, not just this
                // event.
                if (connectivityStatus == ConnectivityStatus.Wifi || connectivityStatus == ConnectivityStatus.Cellular)
                {
                    result = await this.SendPendingMessagesAsync().ConfigureAwait(false);
                }
                else
                {
                    result = false;
                    Log.Verify(LogEnum.C0033, nameof(EnqueueAndSendAsync)); // Network access unavailable. Message queued. Returning failure.
                }
            }

            return result;
        }

        /// <summary>
        /// Sends the IoT message.
        /// </summary>
        public async Task<IoTHubResult> SendMessageAsync(IAppLifeEvent appLifeEvent, long userRecordId)
        {
            // Unlike the other public methods, this returns null for a null event, so callers must
            // check for null before reading Status.
            if (appLifeEvent == null)
            {
                Log.Info(LogEnum.C1420, nameof(SendMessageAsync)); //"Trying to send a message with null contents."

                return null;
            }

            // A null or placeholder id is replaced with the service's AzureId, which may itself be
            // null. This path sends immediately and never stores a file, so a failed send is not
            // retried.
            if (appLifeEvent.AzureId == null || AzureIdPlaceHolder.Equals(appLifeEvent.AzureId, StringComparison.Ordinal))
            {
                appLifeEvent.AzureId = this.AzureId;
            }

            if (appLifeEvent.UserRecordId == 0)
            {
                appLifeEvent.UserRecordId = userRecordId;
            }

            // Content carries only the event type. The full event is JSON, UTF-8 encoded and then
            // Base64 encoded into EncodedContent, and Signature signs the UTF-8 bytes of that
            // Base64 text with the app key alias. CreateSerializedMessage and
            // EnqueueQueuedMessages build the same envelope.
            var appLifeType = new AppLifeEventType
            {
                Type = appLifeEvent.Type
            };
            string encodedContent = Newtonsoft.Json.JsonConvert.SerializeObject(appLifeEvent).Utf8Encode().Base64Encode();
            var iotMessage = new IoTHubMessage
            {
                Content = appLifeType,
                EncodedContent = encodedContent,
                Signature = ServiceUtil.Get<ISecurity>().Sign("AliasAppEcKeyPair", encodedContent.Utf8Encode()).Base64Encode()
            };

            // The whole envelope, as UTF-8 JSON bytes, becomes the message body.
            byte[] messageContent = Newtonsoft.Json.JsonConvert.SerializeObject(iotMessage).Utf8Encode();

            var message = new Message(messageContent);

            try
            {
                // Held so this direct send does not interleave with a pending-file flush or with
                // enqueueing.
                await this.iotMessageSemaphore.WaitAsync().ConfigureAwait(false);
                return await this.SendMessageAsync(message).ConfigureAwait(false);
            }
            finally
            {
                this.iotMessageSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends any pending IoT messages in queue.
        /// </summary>
        public async Task<bool> SendPendingMessagesAsync()
        {
            ConnectivityStatus connectivityStatus = this.configurationService.GetConnectivityStatus();

            if (connectivityStatus == ConnectivityStatus.Disconnected)
            {
                Log.Error(LogEnum.C0795, nameof(SendPendingMessagesAsync)); // Network access unavailable. Unable to send.

                return false;
            }

            try
            {
                await this.iotMessageSemaphore.WaitAsync().ConfigureAwait(false);

                // Messages queued in the DAO are first written out as files when AzureId is now
                // known, so they join this same pass.
                this.EnqueueQueuedMessages();

                // Full paths are listed and then sorted as strings. Names begin with a
                // Unix-millisecond timestamp, so names whose timestamps have the same number of
                // digits sort oldest first; for example, "1000.<guid>" comes before "2000.<guid>".
                List<string> fileNames = this.fileSystem.LocalStorage
                    .GetFolder(FileSystem.AppLifeEventsFolderName)
                    .GetFiles("*", SearchOption.TopDirectoryOnly)
                    .Select(f => f.FullPath)
                    .ToList();

                fileNames.Sort();

                // With no files the method returns true at once without connecting.
                int pendingMessageCount = fileNames.Count;
                if (pendingMessageCount > 0)
                {
                    Log.Info(LogEnum.C0050, nameof(SendPendingMessagesAsync), pendingMessageCount); // Num messages to send
                }
                else
                {
                    Log.Debug(LogEnum.C0050, nameof(SendPendingMessagesAsync), pendingMessageCount); // Num messages to send

                    return true;
                }

                // Only Disconnected triggers a connect. In DisconnectedRetrying the loop still
                // runs, and each send then returns an Error result because the client is not
                // Connected.
                if (this.ConnectionStatus == ConnectionStatus.Disconnected)
                {
                    Log.Info(LogEnum.C0606, nameof(SendPendingMessagesAsync)); // Client is not connected; will attempt to connect before sending messages.

                    // The Azure id here comes from cloud data rather than this.AzureId, and the
                    // certificate comes from the credential retriever.
                    string azureIdFromCloudData = Repository.Get<ICloudDAO>().CloudData?.AppConfig?.AzureId;
                    X509Certificate2 x509CertificateFromX509certFile = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate(null, false);

                    // Any result other than Connected ends the pass with false, and all files are
                    // kept.
                    if (await this.ConnectAsync(azureIdFromCloudData, x509CertificateFromX509certFile).ConfigureAwait(false) != ConnectionStatus.Connected)
                    {
                        Log.Verify(LogEnum.C1202, nameof(SendPendingMessagesAsync)); // Failed to connect.

                        return false;
                    }
                }

                // Stays true only if every file was either sent or deleted as unreadable.
                var didSend = true;
                foreach (string fullPathFileName in fileNames)
                {
                    try
                    {
                        // Each file holds URL-safe Base64 text of the AES-encrypted envelope.
                        // Decoding and decrypting it with the internal key gives the original
                        // message body.
                        string encryptedMessage = await File.ReadAllTextAsync(fullPathFileName).ConfigureAwait(false);
                        byte[] messageBytes = encryptedMessage.Base64UrlSafeDecode();
                        byte[] unencryptedMessageBytes = this.securityService.AesDecrypt(KeyStorage.Internal, "AliasAesInternal", messageBytes);

                        // A null decrypt result marks the file as unreadable, so it is deleted and
                        // does not block later passes.
                        if (unencryptedMessageBytes == null)
                        {
                            Log.Info(LogEnum.C1419, nameof(SendPendingMessagesAsync), Path.GetFileName(fullPathFileName)); //Found invalid file in IoT message directory. Deleting file {0}.
                            this.fileSystem.DeleteFile(fullPathFileName);

                            continue;
                        }

                        var message = new Message(unencryptedMessageBytes);

                        IoTHubResult result = await this.SendMessageAsync(message, Path.GetFileName(fullPathFileName)).ConfigureAwait(false);

                        // A file is deleted only after a successful send, so failed files remain
                        // for the next pass.
                        if (result.Status == MessageStatus.Success)
                        {
                            this.fileSystem.DeleteFile(fullPathFileName);
                        }
                        else
                        {
                            didSend = false;

                            // A timeout disconnects the client and stops the pass, leaving the
                            // remaining files on disk. Other errors move on to the next file.
                            if (result.Status == MessageStatus.Timeout)
                            {
                                await this.DisconnectAsync().ConfigureAwait(false);
                                break;
                            }
                        }
                    }
                    catch (FormatException)
                    {
                        Log.Info(LogEnum.C1419, nameof(SendPendingMessagesAsync), Path.GetFileName(fullPathFileName)); //Found invalid file in IoT message directory. Deleting file {0}.
                        this.fileSystem.DeleteFile(fullPathFileName);
                    }
                    catch (IOException ex)
                    {
                        Log.Exception("IoT Hub Message could not be sent from " + fullPathFileName + " due to", ex);

                        didSend = false;
                    }
                    catch (DecryptionException ex)
                    {
                        Log.Exception("IoT Hub Message could not be sent from " + fullPathFileName + " due to", ex);

                        didSend = false;
                    }
                }

                return didSend;
            }
            catch (JsonException jsonEx)
            {
                Log.Exception("IoT hub message could not be sent", jsonEx);

                return false;
            }
            catch (FormatException formatEx)
            {
                Log.Exception("IoT hub message could not be sent", formatEx);

                return false;
            }
            catch (DirectoryNotFoundException directoryNotFoundEx)
            {
                Log.Exception("IoT hub message could not be sent", directoryNotFoundEx);

                return false;
            }
            finally
            {
                this.iotMessageSemaphore.Release();
            }
        }

        /// <summary>
        /// Only attempted while a client exists and the status is Connected; otherwise false is
        /// returned without logging. The twin JSON is parsed into a TwinCollection before the try.
        /// </summary>
        public async Task<bool> UpdateReportedPropertiesAsync(string twinJson)
        {
            bool isSuccessful = false;

            if (this.deviceClient != null && this.ConnectionStatus == ConnectionStatus.Connected)
            {
                var reportedProperties = new TwinCollection(twinJson);

                try
                {
                    await this.deviceClient.UpdateReportedPropertiesAsync(reportedProperties).ConfigureAwait(false);
                    isSuccessful = true;
                }
                catch (Exception ex)
                {
                    Log.Exception("Exception thrown while updating reported properties", ex);
                }
            }

            return isSuccessful;
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
        private static Lazy<IIoTService> instance = new Lazy<IIoTService>(() => { return new IoTService(); }, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Called by the SDK on every status change. Disabled and Disconnected both map to
        /// Disconnected. Any SDK status not listed leaves ConnectionStatus unchanged, but that
        /// value is still posted to a waiting ConnectAsync.
        /// </summary>
        private async void HandleConnectionStatusChanges(Microsoft.Azure.Devices.Client.ConnectionStatus status, ConnectionStatusChangeReason reason)
        {
            Log.Verify(LogEnum.P0387, nameof(HandleConnectionStatusChanges), status, reason);

            switch (status)
            {
                case Microsoft.Azure.Devices.Client.ConnectionStatus.Connected:
                    this.ConnectionStatus = ConnectionStatus.Connected;

                    // On Connected, the full twin is fetched and its desired properties applied
                    // before the completion source is set, so ConnectAsync returns only after this
                    // sync.
                    await this.SynchronizeDeviceTwinAsync().ConfigureAwait(false);

                    // The flush runs in the background and waits on iotMessageSemaphore, so it
                    // starts only after any flush already holding that semaphore has finished.
                    ServiceUtil.Get<IBackground>().PerformBackgroundSafeTask(() => { this.SendPendingMessagesAsync().GetAwaiter().GetResult(); }, null);

                    break;

                case Microsoft.Azure.Devices.Client.ConnectionStatus.Disabled:
                case Microsoft.Azure.Devices.Client.ConnectionStatus.Disconnected:
                    this.ConnectionStatus = ConnectionStatus.Disconnected;
                    break;

                case Microsoft.Azure.Devices.Client.ConnectionStatus.Disconnected_Retrying:
                    this.ConnectionStatus = ConnectionStatus.DisconnectedRetrying;
                    break;
            }

            // TrySetResult takes effect only once, so later reports before the field is cleared
            // are ignored. The null check skips this when no connect is waiting.
            this.connectionCompletionSource?.TrySetResult(this.ConnectionStatus);
        }

        private Task OnDesiredPropertyUpdatedAsync(TwinCollection desiredProperties, object userContext)
        {
            // Runs on the thread pool. Properties are round-tripped through compact JSON into a
            // JObject, and a parse failure is logged without calling the handler.
            return Task.Run(() =>
            {
                if (desiredProperties != null)
                {
                    string twin = desiredProperties.ToJson(Newtonsoft.Json.Formatting.None);

                    Log.Verify(LogEnum.P0142, nameof(OnDesiredPropertyUpdatedAsync), twin); // DeviceTwin

                    JObject? desProps = null;
                    try
                    {
                        desProps = JObject.Parse(twin);
                    }
                    catch (JsonException ex)
                    {
                        Log.Exception("Failed to Parse Twin update", ex);
                    }

                    if (desProps != null)
                    {
                        this.deviceTwinHandler.HandleDeviceTwin(desProps);
                    }
                }
                else
                {
                    Log.Error(LogEnum.S0211, nameof(OnDesiredPropertyUpdatedAsync)); //DeviceTwin - Desired properties are null.
                }
            });
        }

        /// <summary>
        /// A message without a "type" property, a body that is not JSON, or a handler exception
        /// leads to RejectAsync. A type with no matching handler is logged and still completed, so
        /// the hub removes the message.
        /// </summary>
        private async Task ReceiveC2DMessageAsync(Microsoft.Azure.Devices.Client.Message receivedMessage, object userContext)
        {
            if (this.deviceClient == null)
            {
                Log.Error(LogEnum.S0207, nameof(ReceiveC2DMessageAsync)); // IoT Hub Receiver - Device client is null.

                return;
            }

            try
            {
                if (receivedMessage != null)
                {
                    // Unbind massage
                    byte[] messageBytes = receivedMessage.GetBytes();
                    // Encoding.Default depends on the runtime: it is UTF-8 on .NET Core and later,
                    // and the system ANSI code page on .NET Framework.
                    string messageString = Encoding.Default.GetString(messageBytes);
                    IDictionary<string, string> properties = receivedMessage.Properties;

                    Log.Info(LogEnum.P0133, nameof(ReceiveC2DMessageAsync), messageString.Replace("\n", string.Empty, StringComparison.Ordinal));

                    try
                    {
                        if (properties.TryGetValue("type", out string type))
                        {
                            JToken jToken = JToken.Parse(messageString);

                            Log.Debug(LogEnum.C0815, nameof(ReceiveC2DMessageAsync), jToken.ToString(Newtonsoft.Json.Formatting.None).Replace("\n", string.Empty, StringComparison.Ordinal)); //"This message is OK!"

                            // Matches by exact ordinal string equality, and the first handler in
                            // enumeration order wins.
                            IC2DMessageHandler messageHandler = this.messageHandlers.Where(m => m.Type == type).FirstOrDefault();

                            if (messageHandler != null)
                            {
                                messageHandler.HandleC2DMessage(jToken);
                            }
                            else
                            {
                                Log.Error(LogEnum.S0206, nameof(ReceiveC2DMessageAsync), type);
                            }

                            // Completed only after the handler returns, since HandleC2DMessage
                            // runs synchronously.
                            await this.deviceClient.CompleteAsync(receivedMessage).ConfigureAwait(false);
                        }
                        else
                        {
                            Log.Error(LogEnum.C0857, nameof(ReceiveC2DMessageAsync), messageString); // This message is NOT valid

                            await this.deviceClient.RejectAsync(receivedMessage).ConfigureAwait(false);
                        }
                    }
                    catch (JsonReaderException ex)
                    {
                        Log.Exception("Error Reading IoT Hub message", ex);

                        await this.deviceClient.RejectAsync(receivedMessage).ConfigureAwait(false);

                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception("IoT Hub Receiver exception occurred", ex);

                        await this.deviceClient.RejectAsync(receivedMessage).ConfigureAwait(false);

                        return;
                    }
                }
                else
                {
                    Log.Error(LogEnum.P0299, nameof(ReceiveC2DMessageAsync));

                    await this.deviceClient.RejectAsync(receivedMessage).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // The outer catch also logs exceptions thrown by the CompleteAsync and RejectAsync
                // calls.
                Log.Exception("IoT Hub Receiver exception occurred", ex);
            }
        }

        [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Lifetime managed elsewhere")]
        private static async Task<string> ProvisionDeviceAsync(string dpsGlobalEndpoint, string dpsIdScope, X509Certificate2 x509Certificate, string phoneData, int retryCount)
        {
            string assignedIoTHubUrl = string.Empty;

            try
            {
                using (var securityProvider = new SecurityProviderX509Certificate(x509Certificate))
                using (var transport = new ProvisioningTransportHandlerMqtt(TransportFallbackType.WebSocketOnly))
                {
                    ProvisioningDeviceClient provisioningClient = ProvisioningDeviceClient.Create(dpsGlobalEndpoint,
                        dpsIdScope,
                        securityProvider,
                        transport);

                    var registrationAdditionalData = new ProvisioningRegistrationAdditionalData
                    {
                        JsonData = phoneData
                    };

                    for (int i = 0; i < retryCount; i++)
                    {
                        try
                        {
                            DeviceRegistrationResult result = await provisioningClient.RegisterAsync(registrationAdditionalData).ConfigureAwait(false);

                            if (result.Status == ProvisioningRegistrationStatusType.Assigned)
                            {
                                assignedIoTHubUrl = result.AssignedHub;
                                Log.Verify(LogEnum.P0326, nameof(ProvisionDeviceAsync), assignedIoTHubUrl);

                                break;
                            }

                            Log.Verify(LogEnum.P0327, nameof(ProvisionDeviceAsync), result.Status);
                        }
                        catch (Exception ex)
                        {
                            Log.Exception("Exception occurred while provisioning device with DPS", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Exception occurred while provisioning device with DPS", ex);
            }

            return assignedIoTHubUrl;
        }

        /// <summary>
        /// Closes the IoT Hub.
        /// </summary>
        private async Task CloseAsync()
        {
            try
            {
                if (this.deviceClient != null)
                {
                    await this.deviceClient.CloseAsync().ConfigureAwait(false);
                    await this.deviceClient.DisposeAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Exception encountered while closing IoT device client", ex);
            }

            this.deviceClient = null;
        }

        private async Task SynchronizeDeviceTwinAsync()
        {
            // If fetching the twin fails, twin stays null and no handler is called. Otherwise the
            // desired properties go through the same path as a live desired-property update.
            if (this.deviceClient != null)
            {
                Twin twin = null;
                try
                {
                    twin = await this.deviceClient.GetTwinAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Exception("Exception encountered in GetTwinAsync", e);
                }

                if (twin?.Properties != null)
                {
                    await this.OnDesiredPropertyUpdatedAsync(twin.Properties.Desired, null).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Null properties are omitted. A JsonException yields an empty string, which
        /// ProvisionDeviceAsync treats as failure.
        /// </summary>
        private static string GetCurrentPhoneDataAsString(IPhoneData currentPhoneData)
        {
            string stringifiedPhoneData = string.Empty;

            try
            {
                stringifiedPhoneData = JsonConvert.SerializeObject(currentPhoneData, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
            }
            catch (JsonException ex)
            {
                Log.Exception("Exception occured while deserializing current phone data", ex);
            }

            return stringifiedPhoneData;
        }

        /// <summary>
        /// Returns the serialized envelope and its file name, or two nulls on a
        /// JsonSerializationException. The log call below runs while Content still holds the full
        /// event; the persisted envelope carries only the type in Content, and the full event
        /// appears only in EncodedContent.
        /// </summary>
        private static Tuple<string, string> CreateSerializedMessage(
            IAppLifeEvent appLifeEvent,
            string? cloudVerificationId)
        {
            try
            {
                string encodedContent = Newtonsoft.Json.JsonConvert.SerializeObject(appLifeEvent).Utf8Encode().Base64Encode();
                var iotMessage = new IoTHubMessage
                {
                    Content = appLifeEvent,
                    EncodedContent = encodedContent,
                    Signature = ServiceUtil.Get<ISecurity>().Sign("AliasAppEcKeyPair", encodedContent.Utf8Encode()).Base64Encode()
                };

                // When cloudVerificationId is null, CloudVerificationId keeps its default value.
                if (cloudVerificationId != null)
                {
                    iotMessage.CloudVerificationId = cloudVerificationId;
                }

                // The name is the Unix-millisecond time, a dot and a new GUID. The GUID keeps
                // names unique within one millisecond, and the timestamp gives the send order used
                // by SendPendingMessagesAsync.
                string iotRandomFileName = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.{Guid.NewGuid().ToString()}";
                Log.Verify(LogEnum.C0032, nameof(CreateSerializedMessage), iotMessage.ToString()); // Enqueing message: 
                Log.Info(LogEnum.C0774, nameof(CreateSerializedMessage), iotRandomFileName); // IoT file name 

                AppLifeEventType appLifeType = new AppLifeEventType()
                {
                    Type = appLifeEvent.Type
                };

                iotMessage.Content = appLifeType;

                string serializedIoTMessage = Newtonsoft.Json.JsonConvert.SerializeObject(iotMessage);

                return new Tuple<string, string>(serializedIoTMessage, iotRandomFileName);
            }
            catch (JsonSerializationException ex)
            {
                Log.Exception("Exception encountered serializing IoTHub message", ex);
            }

            return new Tuple<string, string>(null, null);
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes with the internal AES key, stores them as URL-safe Base64 text
        /// under IoTFileName in the app life events folder, and returns true when WriteLog returns
        /// a non-empty value. SendPendingMessagesAsync reverses these steps.
        /// </summary>
        private bool PersistIoTHubMessage(string serializedMessage, string IoTFileName)
        {
            try
            {
                EncryptionResult encryptionResult = ServiceUtil.Get<ISecurity>().AesEncrypt(KeyStorage.Internal, "AliasAesInternal", serializedMessage.Utf8Encode());

                return !string.IsNullOrEmpty(this.fileSystem.WriteLog(FileSystem.AppLifeEventsFolderName, IoTFileName, encryptionResult?.EncryptedBytes?.Base64UrlSafeEncode()));
            }
            catch (IOException ex)
            {
                Log.Exception("Failed to persist IoT Hub message", ex);

                return false;
            }
            catch (EncryptionException ex)
            {
                Log.Exception("Failed to persist IoT Hub message", ex);

                return false;
            }
            catch (EncoderFallbackException ex)
            {
                Log.Exception("Failed to persist IoT Hub message", ex);

                return false;
            }
            catch (ArgumentException ex)
            {
                Log.Exception("Failed to persist IoT Hub message", ex);

                return false;
            }
        }

        /// <summary>
        /// The sends a serialized IoTHub message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="filePath">The file path; used to delete messages after sent, etc.</param>
        private async Task<IoTHubResult> SendMessageAsync(Message message, string filePath = "n/a")
        {
            IoTHubResult result = await this.SendDeviceToCloudMessagesAsync(message).ConfigureAwait(false);

            if (result.Status == MessageStatus.Success)
            {
                Log.Info(LogEnum.C0502, nameof(SendMessageAsync), result.Status); // IoT message sent => status

                Log.Verify(LogEnum.C0051, nameof(SendMessageAsync), filePath, message.Body.Utf8Decode()); // IoT message deserialized => original content
                Log.Verify(LogEnum.C0662, nameof(SendMessageAsync)); // Is valid message creation
            }
            else
            {
                Log.Info(LogEnum.C0573, nameof(SendMessageAsync), result.Status, result.Description); // A message failed to be sent => status, exception
                Log.Info(LogEnum.C0571, nameof(SendMessageAsync), Path.GetFileName(filePath), message.Body.Utf8Decode()); // A message failed to be sent => filename, original content
            }

            return result;
        }

        /// <summary>
        /// The sends device to cloud messages.
        /// </summary>
        /// <param name="message">The message to sent.</param>
        [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Lifetime managed elsewhere")]
        private async Task<IoTHubResult> SendDeviceToCloudMessagesAsync(Message message)
        {
            // The null, client and status checks each return an Error result instead of throwing.
            if (message == null)
            {
                return new IoTHubResult(MessageStatus.Error, "Message is null");
            }

            if (this.deviceClient == null)
            {
                return new IoTHubResult(MessageStatus.Error, "IoT device client is not initialized");
            }

            if (this.ConnectionStatus != ConnectionStatus.Connected)
            {
                return new IoTHubResult(MessageStatus.Error, "IoT device client is not connected");
            }

            // Create an IoT Message with the message content
            try
            {
                using (var iotMessageToSend = new Microsoft.Azure.Devices.Client.Message(message.Body))
                {
                    iotMessageToSend.ContentEncoding = "utf-8";
                    iotMessageToSend.ContentType = "application/json";

                    IDictionary<string, string> messageProperties = message.Properties;

                    // Custom properties from the service's Message are copied onto the SDK
                    // message.
                    messageProperties?.ToList()?
                        .ForEach(i => iotMessageToSend.Properties.Add(i.Key, i.Value));

                    // The status is checked again just before sending, because the SDK callback
                    // can change it after the check at the top.
                    if (this.ConnectionStatus == ConnectionStatus.Connected)
                    {
                        await this.deviceClient.SendEventAsync(iotMessageToSend).ConfigureAwait(false);
                    }
                    else
                    {
                        return new IoTHubResult(MessageStatus.Error, "IoT device client is not connected");
                    }

                    return new IoTHubResult(MessageStatus.Success, "Message sent successfully");
                }
            }
            catch (Exception ex)
            {
                // On any exception, GetConnectivityStatus is called with true and its result is
                // discarded before the Error result is returned.
                configurationService.GetConnectivityStatus(true);
                return new IoTHubResult(MessageStatus.Error, $"Exception occured sending message [Exception={ex}]");
            }
        }

        private void EnqueueQueuedMessages()
        {
            // Without an AzureId the queued messages stay in the DAO until a later flush.
            if (string.IsNullOrEmpty(this.AzureId))
            {
                return;
            }

            IMessageQueueDAO dao = Repository.Get<IMessageQueueDAO>();
            Dictionary<string, string> enqueuedMessages = dao.GetEnqueuedMessages();

            if (enqueuedMessages != null && enqueuedMessages.Count > 0)
            {
                foreach (KeyValuePair<string, string> kvp in enqueuedMessages)
                {
                    // Each stored envelope is expected to have "encodedContent" and
                    // "content"."type" keys; if either is missing, the indexer returns null and
                    // the following ToString call throws.
                    JObject o = (JObject)JsonConvert.DeserializeObject(kvp.Value);
                    string encodedAleContent = o["encodedContent"].ToString();
                    string aleType = o["content"]["type"].ToString();

                    // The event JSON is decoded, and every occurrence of the placeholder text is
                    // replaced with the real AzureId before re-encoding.
                    string aleContent = encodedAleContent.Base64Decode().Utf8Decode().Replace(AzureIdPlaceHolder, this.AzureId, StringComparison.InvariantCulture);
                    Log.Info(LogEnum.C1406, nameof(EnqueueQueuedMessages), aleContent); // Enqueueing IoTHub message

                    string encodedContent = aleContent.Utf8Encode().Base64Encode();
                    var appLifeType = new AppLifeEventType
                    {
                        Type = aleType
                    };

                    // A new signature is computed because it covers the bytes of EncodedContent,
                    // which changed when the id was substituted.
                    string serializedIoTMessage = Newtonsoft.Json.JsonConvert.SerializeObject(new IoTHubMessage()
                    {
                        Content = appLifeType,
                        EncodedContent = encodedContent,
                        Signature = this.securityService.Sign("AliasAppEcKeyPair", encodedContent.Utf8Encode()).Base64Encode()
                    });

                    // The message is removed from the DAO only after its file is written, so a
                    // failed write leaves it queued for the next flush.
                    if (this.PersistIoTHubMessage(serializedIoTMessage, kvp.Key))
                    {
                        dao.DequeueMessage(kvp.Key);
                    }
                }

                // All dequeues are saved with one call after the loop.
                dao.Save();
            }
        }
    }
}
