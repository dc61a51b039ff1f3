using Android.Content.PM;
using Android.OS;

namespace Cytebex.Platform.Permissions
{
    /// <summary>
    /// Android implementation of the app's runtime permissions
    /// </summary>
    public class Permissions : IPermissions
    {
        public bool IsAndroid12OrGreater => Build.VERSION.SdkInt >= BuildVersionCodes.S;

        public PermissionStatus CheckStatus(AppPermission permission)
        {
            var androidPermission = permission == AppPermission.BluetoothScan
                ? Android.Manifest.Permission.BluetoothScan
                : Android.Manifest.Permission.AccessBackgroundLocation;

            return Android.App.Application.Context.CheckSelfPermission(androidPermission) == Permission.Granted
                ? PermissionStatus.Granted
                : PermissionStatus.Denied;
        }
    }
}
