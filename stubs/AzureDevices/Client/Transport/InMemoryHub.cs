// Stand-in for the Azure IoT device/provisioning SDK over an in-memory IoT hub and DPS: the hub and DPS
// themselves, in-process. DeviceClient and ProvisioningDeviceClient call in here instead of going on the wire;
// IotHubSimulation.cs is the public face of it for the cloud's side.
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure.Devices.Client.Simulation;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Client.Transport;

/// <summary>One DPS and one IoT hub: registrations, open links, received events, C2D messages and twins.</summary>
internal static class InMemoryHub
{
    internal static readonly object Sync = new();

    private static readonly Dictionary<string, Registration> Registrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, TwinState> Twins = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, DeviceClient> Links = new(StringComparer.Ordinal);
    private static readonly List<HubEvent> Events = new();
    private static readonly List<CloudToDeviceMessage> Messages = new();
    private static bool network = true;

    internal static bool NetworkAvailable
    {
        get
        {
            lock (Sync)
            {
                return network;
            }
        }
    }

    // ---- DPS ----

    /// <summary>Registers the device whose certificate chains to the trusted CA, as the certificate's CN, in the set hub.</summary>
    internal static DeviceRegistrationResult Register(X509Certificate2 certificate, X509Certificate2Collection chain)
    {
        if (!NetworkAvailable)
        {
            throw new IOException("DPS stand-in: the network is down.");
        }

        if (!certificate.HasPrivateKey)
        {
            throw new AuthenticationException("DPS stand-in: the device certificate has no private key, so TLS client authentication fails.");
        }

        if (!ChainsToTrustedCa(certificate, chain))
        {
            throw new AuthenticationException($"DPS stand-in: 401 Unauthorized, the certificate '{certificate.Subject}' does not chain to the trusted CA.");
        }

        string deviceId = certificate.GetNameInfo(X509NameType.SimpleName, false);
        string hub = IotHubSimulation.AssignedHubHostName;
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(hub))
        {
            return new DeviceRegistrationResult(ProvisioningRegistrationStatusType.Failed, null);
        }

        lock (Sync)
        {
            Registrations[deviceId] = new Registration(hub, certificate.Thumbprint);
            Twins.TryAdd(deviceId, new TwinState());
        }

        return new DeviceRegistrationResult(ProvisioningRegistrationStatusType.Assigned, hub);
    }

    private static bool ChainsToTrustedCa(X509Certificate2 certificate, X509Certificate2Collection chain)
    {
        X509Certificate2 ca = IotHubSimulation.TrustedCa;
        if (ca == null)
        {
            return false;
        }

        using var builder = new X509Chain();
        builder.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        builder.ChainPolicy.CustomTrustStore.Add(ca);
        builder.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        builder.ChainPolicy.ExtraStore.AddRange(chain);
        return builder.Build(certificate);
    }

    // ---- the hub, device side ----

    /// <summary>Authenticates and links the client. Returns whether its status changed, the status, the reason, and the error to throw.</summary>
    internal static (bool Changed, ConnectionStatus Status, ConnectionStatusChangeReason Reason, Exception Error) Open(DeviceClient client)
    {
        lock (Sync)
        {
            if (client.Status == ConnectionStatus.Connected)
            {
                return (false, ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok, null);
            }

            if (!network)
            {
                return Refuse(client, ConnectionStatusChangeReason.Retry_Expired, new IOException("IoT hub stand-in: the network is down."));
            }

            string id = client.DeviceId;
            string refusal =
                !Registrations.TryGetValue(id, out Registration registration) ? $"device '{id}' is not registered; provision it through DPS first"
                : !string.Equals(registration.Hub, client.HostName, StringComparison.OrdinalIgnoreCase) ? $"device '{id}' is assigned to hub '{registration.Hub}', not '{client.HostName}'"
                : registration.Thumbprint != client.Thumbprint ? $"the certificate is not the one device '{id}' was registered with"
                : !client.HasPrivateKey ? "the client certificate has no private key"
                : null;
            if (refusal != null)
            {
                return Refuse(client, ConnectionStatusChangeReason.Bad_Credential, new UnauthorizedAccessException("IoT hub stand-in: " + refusal + "."));
            }

            client.Status = ConnectionStatus.Connected;
            Links[id] = client;
            return (true, ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok, null);
        }
    }

    private static (bool, ConnectionStatus, ConnectionStatusChangeReason, Exception) Refuse(DeviceClient client, ConnectionStatusChangeReason reason, Exception error)
    {
        bool changed = client.Status != ConnectionStatus.Disconnected;
        client.Status = ConnectionStatus.Disconnected;
        return (changed, ConnectionStatus.Disconnected, reason, error);
    }

    /// <summary>Unlinks the client; true when it was up (connected or retrying), so that its close is reported.</summary>
    internal static bool Close(DeviceClient client)
    {
        lock (Sync)
        {
            bool wasUp = client.Status is ConnectionStatus.Connected or ConnectionStatus.Disconnected_Retrying;
            if (client.Status != null)
            {
                client.Status = ConnectionStatus.Disabled;
            }

            if (Links.TryGetValue(client.DeviceId, out DeviceClient linked) && linked == client)
            {
                Links.Remove(client.DeviceId);
            }

            return wasUp;
        }
    }

    internal static bool IsConnected(DeviceClient client)
    {
        lock (Sync)
        {
            return !client.Disposed && client.Status == ConnectionStatus.Connected;
        }
    }

    internal static void AddEvent(DeviceClient client, Message message)
    {
        lock (Sync)
        {
            EnsureConnected(client);
            Events.Add(new HubEvent(client.DeviceId, message.Body.ToArray()));
        }
    }

    internal static void Settle(DeviceClient client, Message message, CloudToDeviceOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(message);
        CloudToDeviceMessage received = message.Received ?? throw new ArgumentException("Not a received cloud-to-device message.", nameof(message));
        lock (Sync)
        {
            EnsureConnected(client);
            if (received.DeviceId != client.DeviceId || received.Outcome != CloudToDeviceOutcome.Delivered)
            {
                throw new InvalidOperationException($"IoT hub stand-in: message {received.MessageId} is not awaiting settlement (lock lost).");
            }

            received.Outcome = outcome;
        }

        received.Settle(outcome);
    }

    /// <summary>Marks the device's oldest queued message delivered and returns it; null when none or the client is not connected.</summary>
    internal static Message TakeNextMessage(DeviceClient client)
    {
        lock (Sync)
        {
            CloudToDeviceMessage next = NextQueued(client);
            if (next == null)
            {
                return null;
            }

            next.Outcome = CloudToDeviceOutcome.Delivered;
            return new Message(next);
        }
    }

    internal static bool HasQueuedMessage(DeviceClient client)
    {
        lock (Sync)
        {
            return NextQueued(client) != null;
        }
    }

    private static CloudToDeviceMessage NextQueued(DeviceClient client) =>
        client.Disposed || client.Status != ConnectionStatus.Connected ? null
        : Messages.Find(m => m.DeviceId == client.DeviceId && m.Outcome == CloudToDeviceOutcome.Queued);

    internal static Twin GetTwin(DeviceClient client)
    {
        lock (Sync)
        {
            EnsureConnected(client);
            return new Twin { Properties = new TwinProperties { Desired = new TwinCollection((JObject)Twins[client.DeviceId].Desired.Json.DeepClone()) } };
        }
    }

    internal static void UpdateReported(DeviceClient client, TwinCollection patch)
    {
        lock (Sync)
        {
            EnsureConnected(client);
            Twins[client.DeviceId].Reported.Apply(patch.Json);
        }
    }

    private static void EnsureConnected(DeviceClient client)
    {
        ObjectDisposedException.ThrowIf(client.Disposed, client);
        if (client.Status == ConnectionStatus.Disconnected_Retrying)
        {
            throw new IOException("IoT hub stand-in: the network is down.");
        }

        if (client.Status != ConnectionStatus.Connected)
        {
            throw new InvalidOperationException("IoT hub stand-in: the device client is not open.");
        }
    }

    // ---- the hub, cloud side (IotHubSimulation) ----

    internal static void SetNetwork(bool up)
    {
        List<DeviceClient> changed;
        lock (Sync)
        {
            if (network == up)
            {
                return;
            }

            network = up;
            ConnectionStatus from = up ? ConnectionStatus.Disconnected_Retrying : ConnectionStatus.Connected;
            changed = Links.Values.Where(c => c.Status == from).ToList();
            changed.ForEach(c => c.Status = up ? ConnectionStatus.Connected : ConnectionStatus.Disconnected_Retrying);
        }

        foreach (DeviceClient client in changed)
        {
            if (up)
            {
                client.Report(ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok);
                client.PumpMessages();
            }
            else
            {
                client.Report(ConnectionStatus.Disconnected_Retrying, ConnectionStatusChangeReason.No_Network);
            }
        }
    }

    internal static IReadOnlyList<HubEvent> GetEvents()
    {
        lock (Sync)
        {
            return Events.ToArray();
        }
    }

    internal static CloudToDeviceMessage SendToDevice(string deviceId, byte[] body, IDictionary<string, string> properties)
    {
        ArgumentNullException.ThrowIfNull(body);
        var message = new CloudToDeviceMessage(deviceId, body, properties);
        DeviceClient link;
        lock (Sync)
        {
            EnsureRegistered(deviceId);
            Messages.Add(message);
            Links.TryGetValue(deviceId, out link);
        }

        link?.PumpMessages();
        return message;
    }

    internal static async Task<bool> UpdateDesiredAsync(string deviceId, string patchJson)
    {
        JObject patch = JObject.Parse(patchJson);
        JObject delivered;
        DeviceClient link;
        lock (Sync)
        {
            EnsureRegistered(deviceId);
            delivered = Twins[deviceId].Desired.Apply(patch);
            Links.TryGetValue(deviceId, out link);
        }

        return link != null && await link.DeliverDesiredAsync(new TwinCollection(delivered)).ConfigureAwait(false);
    }

    private static void EnsureRegistered(string deviceId)
    {
        if (deviceId == null || !Registrations.ContainsKey(deviceId))
        {
            throw new KeyNotFoundException($"IoT hub stand-in: no device '{deviceId}' is registered.");
        }
    }

    private sealed record Registration(string Hub, string Thumbprint);

    private sealed class TwinState
    {
        public TwinDocument Desired { get; } = new();

        public TwinDocument Reported { get; } = new();
    }

    /// <summary>One side of a twin: a JSON document with "$version", patched as the hub does (null removes).</summary>
    private sealed class TwinDocument
    {
        public TwinDocument()
        {
            this.Json = new JObject { ["$version"] = 1 };
        }

        public JObject Json { get; }

        /// <summary>Merges the patch, bumps $version, and returns the patch as the device gets it (with the new $version).</summary>
        public JObject Apply(JObject patch)
        {
            Merge(this.Json, patch);
            long version = this.Json.Value<long>("$version") + 1;
            this.Json["$version"] = version;
            var delivered = new JObject(patch.Properties().Where(p => !p.Name.StartsWith('$')).Select(p => new JProperty(p.Name, p.Value.DeepClone())));
            delivered["$version"] = version;
            return delivered;
        }

        private static void Merge(JObject target, JObject patch)
        {
            foreach (JProperty property in patch.Properties().Where(p => !p.Name.StartsWith('$')))
            {
                if (property.Value.Type == JTokenType.Null)
                {
                    target.Remove(property.Name);
                }
                else if (property.Value is JObject inner && target[property.Name] is JObject existing)
                {
                    Merge(existing, inner);
                }
                else
                {
                    target[property.Name] = property.Value.DeepClone();
                }
            }
        }
    }
}
