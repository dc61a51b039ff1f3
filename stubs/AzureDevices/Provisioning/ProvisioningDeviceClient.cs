// Stand-in for the Azure IoT provisioning SDK (Microsoft.Azure.Devices.Provisioning.Client) over an in-memory
// IoT hub and DPS: registers the device with the DPS that Client/Transport/InMemoryHub.cs keeps.
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Provisioning.Client;

/// <summary>Registers a device with DPS, which assigns it to an IoT hub.</summary>
public class ProvisioningDeviceClient
{
    private readonly SecurityProviderX509Certificate security;

    private ProvisioningDeviceClient(SecurityProviderX509Certificate security)
    {
        this.security = security;
    }

    public static ProvisioningDeviceClient Create(string globalDeviceEndpoint, string idScope, SecurityProvider securityProvider, ProvisioningTransportHandler transport)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(globalDeviceEndpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(idScope);
        ArgumentNullException.ThrowIfNull(transport);
        return new ProvisioningDeviceClient(securityProvider as SecurityProviderX509Certificate
            ?? throw new ArgumentException("The stand-in DPS registers devices by X.509 certificate only.", nameof(securityProvider)));
    }

    /// <summary>
    /// Registers the device (registration id = the certificate's CN). Assigned when the certificate chains to the
    /// trusted CA and a hub is set; Failed when no hub is set; throws when DPS refuses the certificate or the network is down.
    /// </summary>
    public Task<DeviceRegistrationResult> RegisterAsync(ProvisioningRegistrationAdditionalData data, CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(InMemoryHub.Register(this.security.GetAuthenticationCertificate(), this.security.Chain));
        }
        catch (Exception e)
        {
            return Task.FromException<DeviceRegistrationResult>(e);
        }
    }
}

/// <summary>Data sent with the registration (the phone's data as JSON); the stand-in DPS has no allocation policy that reads it.</summary>
public class ProvisioningRegistrationAdditionalData
{
    public string JsonData { get; set; }
}

/// <summary>The outcome of a registration.</summary>
public class DeviceRegistrationResult
{
    internal DeviceRegistrationResult(ProvisioningRegistrationStatusType status, string assignedHub)
    {
        this.Status = status;
        this.AssignedHub = assignedHub;
    }

    public ProvisioningRegistrationStatusType Status { get; }

    /// <summary>The host name of the hub the device was assigned to.</summary>
    public string AssignedHub { get; }
}

public enum ProvisioningRegistrationStatusType
{
    Assigned = 3,
    Failed = 4,
}
