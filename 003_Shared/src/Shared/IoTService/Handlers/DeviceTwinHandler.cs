/*
 * Base for handlers that process a device twin received as a parsed JSON object.
 */
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.IoTService.Handlers;

public abstract class DeviceTwinHandler : IDeviceTwinHandler
{
    public abstract void HandleDeviceTwin(JObject deviceTwin);
}
