using Android.Bluetooth;
using Android.Content;
using Cytebex.Core.Event;
using Cytebex.Core.Repository;
using Cytebex.Platform.IMD.Communication;

namespace Cytebex.Platform.IMD
{
    /// <summary>
    /// Receives the Bluetooth adapter's state changes from Android and publishes them to the app
    /// </summary>
    public class BluetoothStateReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            switch ((State)intent.GetIntExtra(BluetoothAdapter.ExtraState, -1))
            {
                case State.On:
                    ServiceUtil.Get<IEvent>().Publish(new BluetoothEnabledEvent());
                    break;
                case State.Off:
                    ServiceUtil.Get<IEvent>().Publish(new BluetoothDisabledEvent());
                    break;
            }
        }
    }
}
