using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD
{
    /// <summary>
    /// Event indicating that the Android Bluetooth is powered on.
    /// </summary>
    public class BluetoothPoweredOnEvent : BaseEvent 
    {
    }
}
