namespace Cytebex.Platform.Permissions
{
    public enum PermissionStatus
    {
        Denied,
        Granted
    }
}
