using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.IoTService.Handlers;

/// <summary>
/// Unlike C2D handlers, this takes a JObject and returns synchronously.
/// </summary>
public interface IDeviceTwinHandler
{
    /// <summary>
    /// Handles device twin received from the Azure IoT hub
    /// </summary>
    /// <param name="deviceTwin">Device twin as JSON</param>
    void HandleDeviceTwin(JObject deviceTwin);
}
