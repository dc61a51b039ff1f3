// Stand-in for the Azure IoT SDK's shared types (Microsoft.Azure.Devices.Shared) over an in-memory IoT hub and DPS:
// the device's credentials for DPS, and the transport choice of the provisioning transports.
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Azure.Devices.Shared;

/// <summary>How a device proves its identity to DPS.</summary>
public abstract class SecurityProvider : IDisposable
{
    public virtual void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}

/// <summary>An X.509 device certificate (with its private key) and optionally the intermediates up to the CA.</summary>
public class SecurityProviderX509Certificate : SecurityProvider
{
    private readonly X509Certificate2 leaf;

    public SecurityProviderX509Certificate(X509Certificate2 leafCertificate, X509Certificate2Collection certificateChain = null)
    {
        this.leaf = leafCertificate ?? throw new ArgumentNullException(nameof(leafCertificate));
        this.Chain = certificateChain ?? new X509Certificate2Collection();
    }

    internal X509Certificate2Collection Chain { get; }

    public X509Certificate2 GetAuthenticationCertificate() => this.leaf;
}

/// <summary>Whether a transport uses WebSocket, or TCP falling back to WebSocket.</summary>
public enum TransportFallbackType
{
    TcpWithWebSocketFallback,
    WebSocketOnly,
}
