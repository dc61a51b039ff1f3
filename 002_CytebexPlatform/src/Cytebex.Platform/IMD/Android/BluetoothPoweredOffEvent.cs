using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD
{
    /// <summary>
    /// Event indicating that the Android Bluetooth is powered off.
    /// </summary>
    public class BluetoothPoweredOffEvent : BaseEvent 
    {
    }
}
