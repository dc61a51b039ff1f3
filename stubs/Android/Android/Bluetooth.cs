// Stand-in for Android.Bluetooth.BluetoothAdapter (Android): the phone's Bluetooth adapter, on unless the
// phone turns it off; a change of state is broadcast to the app as Android does (ACTION_STATE_CHANGED).
using Android.Content;

namespace Android.Bluetooth
{
    public enum State
    {
        Off = 10,
        On = 12
    }

    public class BluetoothAdapter
    {
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";

        public static BluetoothAdapter DefaultAdapter { get; } = new();

        public bool IsEnabled { get; private set; } = true;

        public bool Enable() => Turn(true);

        public bool Disable() => Turn(false);

        private bool Turn(bool on)
        {
            IsEnabled = on;
            Android.App.Application.Context.SendBroadcast(new Intent(ActionStateChanged).PutExtra(ExtraState, (int)(on ? State.On : State.Off)));
            return true;
        }
    }
}
