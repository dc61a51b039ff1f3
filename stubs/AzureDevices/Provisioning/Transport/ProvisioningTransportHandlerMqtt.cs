// Stand-in for the Azure IoT provisioning SDK (Microsoft.Azure.Devices.Provisioning.Client.Transport) over an
// in-memory IoT hub and DPS: the transport is only named; registration happens in-process.
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Provisioning.Client.Transport;

/// <summary>The way to DPS.</summary>
public abstract class ProvisioningTransportHandler : IDisposable
{
    public virtual void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}

/// <summary>MQTT to DPS, over TCP and/or WebSocket as <see cref="TransportFallbackType"/> says.</summary>
public class ProvisioningTransportHandlerMqtt : ProvisioningTransportHandler
{
    public ProvisioningTransportHandlerMqtt(TransportFallbackType transportFallback = TransportFallbackType.TcpWithWebSocketFallback)
    {
    }
}
