// Stand-in for Microsoft.Maui.ApplicationModel.AppInfo (MAUI Essentials): the facts Android reads from
// the app's manifest, which this slice does not hold.
namespace Microsoft.Maui.ApplicationModel;

public static class AppInfo
{
    public static string Name => "Cytebex";

    public static string PackageName => "com.cytebex.communicator_USA";

    public static string VersionString => "1.0.0";

    public static Version Version => Version.Parse(VersionString);

    public static string BuildString => "1";
}
