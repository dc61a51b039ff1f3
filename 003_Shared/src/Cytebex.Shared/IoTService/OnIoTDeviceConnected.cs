using Cytebex.Core.Event;

namespace Cytebex.Shared.IoTService;

/// <summary>
/// When IoT connection being established successfully, client app can be warned before going further for initialization.
/// </summary>
public class OnIoTDeviceConnected : BaseEvent
{
}
