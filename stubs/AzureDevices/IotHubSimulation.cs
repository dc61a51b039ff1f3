// Stand-in for the Azure IoT device/provisioning SDK over an in-memory IoT hub and DPS: this file is the
// cloud's side of the simulation, for the phone stand-in and the tests. They set whom DPS trusts and where it
// assigns devices, read the events the hub received, send cloud-to-device messages, push desired properties,
// and switch the network. All state is in-process and static (one hub, one DPS); nothing is persisted.
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure.Devices.Client.Transport;

namespace Microsoft.Azure.Devices.Client.Simulation;

/// <summary>The in-memory DPS and IoT hub, seen from the cloud.</summary>
public static class IotHubSimulation
{
    /// <summary>
    /// The CA that DPS trusts (the stand-in Merlin server's CA). A device registers only when its certificate chains
    /// to it (X509Chain, custom root trust, no revocation check); while it is null every registration is refused.
    /// </summary>
    public static X509Certificate2 TrustedCa { get; set; }

    /// <summary>The host name of the hub that DPS assigns devices to; while it is null registrations come back Failed.</summary>
    public static string AssignedHubHostName { get; set; }

    /// <summary>
    /// Whether the phone reaches the cloud (true at start). Setting it false reports Disconnected_Retrying (No_Network)
    /// to open device clients, and DPS, OpenAsync and the clients' calls fail; setting it true reports Connected again.
    /// </summary>
    public static bool NetworkAvailable
    {
        set => InMemoryHub.SetNetwork(value);
    }

    /// <summary>Every device-to-cloud event the hub received, oldest first.</summary>
    public static IReadOnlyList<HubEvent> Events => InMemoryHub.GetEvents();

    /// <summary>
    /// Queues a cloud-to-device message for a device registered by DPS (KeyNotFoundException otherwise). It is
    /// delivered in order to the device's receive handler while the device is connected; await
    /// <see cref="CloudToDeviceMessage.Settled"/> for what the device did with it.
    /// </summary>
    public static CloudToDeviceMessage SendCloudToDeviceMessage(string deviceId, byte[] body, IDictionary<string, string> properties = null) =>
        InMemoryHub.SendToDevice(deviceId, body, properties);

    /// <summary>
    /// Merges a desired-property patch (a JSON object; null removes a property) into the device's twin and bumps its
    /// $version. When the device is connected, the patch (with "$version") is handed to its desired-property callback
    /// and the task ends, true, when the callback has ended; otherwise false, and the device reads the twin when it connects.
    /// </summary>
    public static Task<bool> UpdateDesiredPropertiesAsync(string deviceId, string patchJson) =>
        InMemoryHub.UpdateDesiredAsync(deviceId, patchJson);
}

/// <summary>A device-to-cloud event as the hub received it.</summary>
public sealed record HubEvent(
    string DeviceId,
    byte[] Body);

/// <summary>Where a cloud-to-device message is.</summary>
public enum CloudToDeviceOutcome
{
    /// <summary>Waiting for the device to be connected with a receive handler.</summary>
    Queued,

    /// <summary>Handed to the device, not settled yet.</summary>
    Delivered,

    /// <summary>The device called CompleteAsync.</summary>
    Completed,

    /// <summary>The device called RejectAsync.</summary>
    Rejected,
}

/// <summary>A cloud-to-device message and its outcome.</summary>
public sealed class CloudToDeviceMessage
{
    private readonly TaskCompletionSource<CloudToDeviceOutcome> settled = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal CloudToDeviceMessage(string deviceId, byte[] body, IDictionary<string, string> properties)
    {
        this.DeviceId = deviceId;
        this.Body = body.ToArray();
        this.Properties = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(properties ?? new Dictionary<string, string>(), StringComparer.Ordinal));
    }

    public string MessageId { get; } = Guid.NewGuid().ToString();

    public string DeviceId { get; }

    public byte[] Body { get; }

    public IReadOnlyDictionary<string, string> Properties { get; }

    public CloudToDeviceOutcome Outcome { get; internal set; }

    /// <summary>Ends with Completed or Rejected when the device settles the message.</summary>
    public Task<CloudToDeviceOutcome> Settled => this.settled.Task;

    internal void Settle(CloudToDeviceOutcome outcome) => this.settled.TrySetResult(outcome);
}
