/*
 * Event carrying one bool payload, handed unchanged to the BaseEvent constructor.
 */
using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD.Communication;

public class BluetoothStateChangedEvent : BaseEvent<bool>
{
    public BluetoothStateChangedEvent(bool payload) : base(payload)
    {
    }
}
