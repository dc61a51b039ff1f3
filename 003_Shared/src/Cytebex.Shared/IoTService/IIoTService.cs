using Cytebex.Shared.IoTService.Handlers;
using Cytebex.Shared.IoTService.Messages;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Cytebex.Shared.IoTService;

/// <summary>
/// Internet of things (IoT) connection status, defines status of the
/// connection towards IoT Hub service
/// </summary>
public enum ConnectionStatus : int
{
    /// <summary>
    /// Disconnected from IoT Hub
    /// </summary>
    Disconnected = 0,

    /// <summary>
    /// Connected to IoT Hub
    /// </summary>
    Connected = 1,

    /// <summary>
    /// Disconnected (unexpectedly) and automatically retrying connected
    /// to IoT Hub
    /// </summary>
    DisconnectedRetrying = 2,

    /// <summary>
    /// Connecting to IoT Hub
    /// </summary>
    Connecting = 3,

    /// <summary>
    /// IoT service is disabled
    /// </summary>
    Disabled = 4
}
/// <summary>
/// Expected order: Initialize, then ProvisionDeviceAsync, whose downloaded registration
/// ConnectAsync then uses. AzureId is settable and is also passed to Initialize and ConnectAsync,
/// so keep the three in step. Its format is serial number, a dash, then the certificate common
/// name; for example, "SN1" and "CN2" give "SN1-CN2". ConnectionStatus and MessageStatus set
/// explicit int values, so renumbering changes anything already cast to int.
/// </summary>
public interface IIoTService
{

    /// <summary>
    /// Internet of things (IoT) connection status, defines status of the
    /// connection towards IoT Hub service
    /// </summary>
    ConnectionStatus ConnectionStatus { get; }

    /// <summary>
    /// ICM device unique identifier. Must follow this format (Serial Number) + "-" + (PirCertificateCN)
    /// </summary>
    string AzureId { get; set; }

    /// <summary>
    /// Gets the number of messages currently enqueued for transmission
    /// </summary>
    int PendingMessageCount { get; }

    /// <summary>
    /// Initializes the IoT service
    /// </summary>
    /// <param name="azureId">ICM device unique identifier. Should
    ///     be a combination of serial number + "-" + PIR certificate common name.</param>
    void Initialize(
        string azureId,
        IDeviceTwinHandler deviceTwinHandler,
        IEnumerable<IC2DMessageHandler> messageHandlers);

    /// <summary>
    /// Provisions the device using the DPS, and downloads the device
    /// registration that can then be used for connecting
    /// </summary>
    /// <param name="dpsEndpoint">URL of the DPS endpoint</param>
    /// <param name="pirCertificate">PIR certificate to be used as an identifier towards DPS</param>
    /// <param name="scopeId">Scope ID of the provisioning</param>
    /// <param name="serverRegion">Region to provison against on DPS</param>
    /// <param name="retryCount">Number of retries before failing the operation</param>
    /// <returns>True if successful, false otherwise</returns>
    Task<bool> ProvisionDeviceAsync(
        string dpsEndpoint,
        X509Certificate2 pirCertificate,
        string scopeId,
        string serverRegion,
        int retryCount);

    /// <summary>
    /// Connects to the IoT Hub using the service mapped in Azure
    /// by the device provisioning service
    /// </summary>
    /// <param name="azureId">Azure Id of the device</param>
    /// <param name="pirCertificate">Certificate to use as authentication towards the
    ///     Azure IoT hub</param>
    /// <returns>Connection status</returns>
    Task<ConnectionStatus> ConnectAsync(string azureId, X509Certificate2 pirCertificate);

    /// <summary>
    /// Disconnects from the IoT Hub via web sockets
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// Adds an application life event message to the queue of pending messages
    /// </summary>
    /// <param name="appLifeEvent">Message to add to the pending message queue</param>
    /// <param name="userRecordId">Unique user record ID from blackbird</param>
    /// <param name="cloudVerificationId">Unique cloudVerificationId from blackbird</param>
    /// <returns>True if message successfully enqueued, false otherwise</returns>
    Task<bool> EnqueueAsync(IAppLifeEvent appLifeEvent, long userRecordId, string cloudVerificationId = null);
    /// <summary>
    /// Takes the same parameters as EnqueueAsync. Only queued messages are persisted, so use an
    /// enqueue method rather than SendMessageAsync for any event that must survive a failed send.
    /// PendingMessageCount counts the queue that SendPendingMessagesAsync sends from, and
    /// cloudVerificationId may be left null.
    /// </summary>
    Task<bool> EnqueueAndSendAsync(IAppLifeEvent appLifeEvent, long userRecordId, string cloudVerificationId = null);

    /// <summary>
    /// Sends an application life event message to the IoT hub - WARNING you should
    /// not use this method and instead use the enqueue method for when an event needs to
    /// be persisted and sent to the cloud - this method is for one off message sends which
    /// are not persisted
    /// </summary>
    /// <param name="userRecordId">Unique user record ID from blackbird</param>
    /// <returns>Response from the IoT Hub indicating success or failure of sending message</returns>
    Task<IoTHubResult> SendMessageAsync(IAppLifeEvent appLifeEvent, long userRecordId);

    /// <summary>
    /// Sends all pending messages stored in the current queue
    /// </summary>
    Task<bool> SendPendingMessagesAsync();

    /// <summary>
    /// Updates the device twins reported properties
    /// </summary>
    /// <param name="twinJson">Contents of the twin json file as string</param>
    /// <returns>True if reported properties was updated, false otherwise</returns>
    Task<bool> UpdateReportedPropertiesAsync(string twinJson);
}

/// <summary>
/// .NET Status code to represent results of messages sent to the server
/// </summary>
public enum MessageStatus : int
{
    /// <summary>
    /// Operation succeeded
    /// </summary>
    Success = 0,

    /// <summary>
    /// Operation failed
    /// </summary>
    Failure = 1,

    /// <summary>
    /// Operation timed out
    /// </summary>
    Timeout = 2,

    /// <summary>
    /// Operation returned with an error
    /// </summary>
    Error = 3
}
