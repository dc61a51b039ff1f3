namespace Cytebex.Platform.Permissions
{
    /// <summary>
    /// The app's runtime permissions
    /// </summary>
    public interface IPermissions
    {
        bool IsAndroid12OrGreater { get; }

        PermissionStatus CheckStatus(AppPermission permission);
    }
}
