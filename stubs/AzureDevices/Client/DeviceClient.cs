// Stand-in for the Azure IoT device SDK (Microsoft.Azure.Devices.Client) over an in-memory IoT hub and DPS:
// DeviceClient connects, sends events, settles cloud-to-device messages and reads/updates its twin in the
// hub that Transport/InMemoryHub.cs keeps; IotHubSimulation.cs is the cloud's side of it.
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure.Devices.Client.Simulation;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Client;

/// <summary>The connection status reported to <see cref="ConnectionStatusChangesHandler"/>.</summary>
public enum ConnectionStatus
{
    Disconnected = 0,
    Connected = 1,
    Disconnected_Retrying = 2,
    Disabled = 3,
}

/// <summary>Why the connection status changed (the values this hub reports).</summary>
public enum ConnectionStatusChangeReason
{
    Connection_Ok = 0,
    Bad_Credential = 3,
    Retry_Expired = 4,
    No_Network = 5,
    Client_Close = 7,
}

public delegate void ConnectionStatusChangesHandler(ConnectionStatus status, ConnectionStatusChangeReason reason);

public delegate Task DesiredPropertyUpdateCallback(TwinCollection desiredProperties, object userContext);

public delegate Task ReceiveMessageCallback(Message message, object userContext);

/// <summary>
/// A device's link to the in-memory hub. Opening it authenticates the device (registered by DPS with the same
/// certificate, in this hub); status changes are reported to the handler on the caller's thread, desired-property
/// patches and cloud-to-device messages are delivered to the callbacks while the client is connected.
/// </summary>
public sealed class DeviceClient : IDisposable, IAsyncDisposable
{
    private ConnectionStatusChangesHandler statusHandler;
    private DesiredPropertyUpdateCallback desiredCallback;
    private object desiredContext;
    private ReceiveMessageCallback receiveCallback;
    private object receiveContext;
    private int pumping;

    private DeviceClient(string hostName, string deviceId, X509Certificate2 certificate)
    {
        this.HostName = hostName;
        this.DeviceId = deviceId;
        this.Thumbprint = certificate.Thumbprint;
        this.HasPrivateKey = certificate.HasPrivateKey;
    }

    internal string HostName { get; }

    internal string DeviceId { get; }

    internal string Thumbprint { get; }

    internal bool HasPrivateKey { get; }

    /// <summary>Null until first opened; guarded by <see cref="InMemoryHub.Sync"/>.</summary>
    internal ConnectionStatus? Status { get; set; }

    internal bool Disposed { get; set; }

    /// <summary>Creates a client for the hub <paramref name="hostname"/>; nothing is sent until OpenAsync.</summary>
    public static DeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hostname);
        if (authenticationMethod is not DeviceAuthenticationWithX509Certificate x509)
        {
            throw new ArgumentException("The stand-in hub authenticates devices by X.509 certificate only.", nameof(authenticationMethod));
        }

        return new DeviceClient(hostname, x509.DeviceId, x509.Certificate);
    }

    public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler statusChangesHandler) => this.statusHandler = statusChangesHandler;

    public Task SetDesiredPropertyUpdateCallbackAsync(DesiredPropertyUpdateCallback callback, object userContext)
    {
        this.desiredCallback = callback;
        this.desiredContext = userContext;
        return Task.CompletedTask;
    }

    public Task SetReceiveMessageHandlerAsync(ReceiveMessageCallback messageHandler, object userContext, CancellationToken cancellationToken = default)
    {
        this.receiveCallback = messageHandler;
        this.receiveContext = userContext;
        this.PumpMessages();
        return Task.CompletedTask;
    }

    /// <summary>Connects; reports Connected, or Disconnected and throws when the hub refuses the device or the network is down.</summary>
    public Task OpenAsync() => Run(() =>
    {
        ObjectDisposedException.ThrowIf(this.Disposed, this);
        (bool changed, ConnectionStatus status, ConnectionStatusChangeReason reason, Exception error) = InMemoryHub.Open(this);
        if (changed)
        {
            this.Report(status, reason);
        }

        if (error != null)
        {
            throw error;
        }

        this.PumpMessages();
    });

    /// <summary>Closes the link; an open client reports Disabled (Client_Close).</summary>
    public Task CloseAsync() => Run(() =>
    {
        ObjectDisposedException.ThrowIf(this.Disposed, this);
        if (InMemoryHub.Close(this))
        {
            this.Report(ConnectionStatus.Disabled, ConnectionStatusChangeReason.Client_Close);
        }
    });

    public Task SendEventAsync(Message message) => Run(() => InMemoryHub.AddEvent(this, message ?? throw new ArgumentNullException(nameof(message))));

    public Task CompleteAsync(Message message) => Run(() => InMemoryHub.Settle(this, message, CloudToDeviceOutcome.Completed));

    public Task RejectAsync(Message message) => Run(() => InMemoryHub.Settle(this, message, CloudToDeviceOutcome.Rejected));

    public Task<Twin> GetTwinAsync()
    {
        try
        {
            return Task.FromResult(InMemoryHub.GetTwin(this));
        }
        catch (Exception e)
        {
            return Task.FromException<Twin>(e);
        }
    }

    public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties) =>
        Run(() => InMemoryHub.UpdateReported(this, reportedProperties ?? throw new ArgumentNullException(nameof(reportedProperties))));

    public void Dispose()
    {
        InMemoryHub.Close(this);
        this.Disposed = true;
    }

    public ValueTask DisposeAsync()
    {
        this.Dispose();
        return ValueTask.CompletedTask;
    }

    internal void Report(ConnectionStatus status, ConnectionStatusChangeReason reason) => this.statusHandler?.Invoke(status, reason);

    /// <summary>Hands a desired-property patch to the callback; false when the client is not connected or has none.</summary>
    internal async Task<bool> DeliverDesiredAsync(TwinCollection patch)
    {
        DesiredPropertyUpdateCallback callback = this.desiredCallback;
        if (callback == null || !InMemoryHub.IsConnected(this))
        {
            return false;
        }

        try
        {
            await callback(patch, this.desiredContext).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The SDK does not let a failing callback break the link.
        }

        return true;
    }

    /// <summary>Delivers the device's queued cloud-to-device messages one at a time, in order, on a pool thread.</summary>
    internal void PumpMessages()
    {
        if (this.receiveCallback == null || Interlocked.Exchange(ref this.pumping, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                while (this.receiveCallback is { } callback && InMemoryHub.TakeNextMessage(this) is { } message)
                {
                    try
                    {
                        await callback(message, this.receiveContext).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // As in the SDK, the message stays unsettled.
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref this.pumping, 0);
            }

            if (InMemoryHub.HasQueuedMessage(this))
            {
                this.PumpMessages();
            }
        });
    }

    private static Task Run(Action action)
    {
        try
        {
            action();
            return Task.CompletedTask;
        }
        catch (Exception e)
        {
            return Task.FromException(e);
        }
    }
}
