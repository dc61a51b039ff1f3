// Stand-in for the Azure IoT device SDK (Microsoft.Azure.Devices.Client) over an in-memory IoT hub and DPS:
// how a device proves who it is to the hub.
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Azure.Devices.Client;

/// <summary>A way for a device to authenticate with the hub.</summary>
public interface IAuthenticationMethod
{
}

/// <summary>Authenticates device <c>deviceId</c> with an X.509 client certificate (which must hold its private key).</summary>
public sealed class DeviceAuthenticationWithX509Certificate : IAuthenticationMethod, IDisposable
{
    public DeviceAuthenticationWithX509Certificate(string deviceId, X509Certificate2 certificate, X509Certificate2Collection chainCertificates = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        this.DeviceId = deviceId;
        this.Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
    }

    internal string DeviceId { get; }

    internal X509Certificate2 Certificate { get; }

    /// <summary>The certificate stays the caller's.</summary>
    public void Dispose()
    {
    }
}
