/*
 * Marker event with no payload or members beyond those of BaseEvent.
 */
using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD.Communication;

public class BluetoothEnabledEvent : BaseEvent
{
}
