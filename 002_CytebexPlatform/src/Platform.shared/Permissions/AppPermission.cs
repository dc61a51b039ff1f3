namespace Cytebex.Platform.Permissions
{
    public enum AppPermission
    {
        LocationAlways,
        BluetoothScan
    }
}
