using Cytebex.Core.Event;

namespace Cytebex.Shared.IoTService;

/// <summary>
/// When IoTDeviceStatusChange event validation is completed, it notifies client before act further.
/// </summary>
public class OnReprovisioningTriggered : BaseEvent<bool>
{
    /// <summary>
    /// The bool payload is passed unchanged to the BaseEvent constructor.
    /// </summary>
    public OnReprovisioningTriggered(bool payload) : base(payload)
    {
    }
}
