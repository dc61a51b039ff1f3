// Stand-in for Microsoft.Maui.ApplicationModel.VersionTracking (MAUI Essentials): the versions and builds
// the app was launched with, kept in a file of the app's data folder and recorded at the first use in a run.
using System.Text.Json;

namespace Microsoft.Maui.ApplicationModel;

public static class VersionTracking
{
    private static readonly Lazy<(List<string> Versions, List<string> Builds, bool FirstEver, bool FirstForVersion, bool FirstForBuild)> History = new(Track);

    public static bool IsFirstLaunchEver => History.Value.FirstEver;

    public static bool IsFirstLaunchForCurrentVersion => History.Value.FirstForVersion;

    public static bool IsFirstLaunchForCurrentBuild => History.Value.FirstForBuild;

    public static string CurrentVersion => AppInfo.VersionString;

    public static string CurrentBuild => AppInfo.BuildString;

    public static string PreviousVersion => History.Value.Versions.Where(v => v != CurrentVersion).LastOrDefault();

    public static string PreviousBuild => History.Value.Builds.Where(b => b != CurrentBuild).LastOrDefault();

    public static string FirstInstalledVersion => History.Value.Versions[0];

    public static string FirstInstalledBuild => History.Value.Builds[0];

    public static IReadOnlyList<string> VersionHistory => History.Value.Versions;

    public static IReadOnlyList<string> BuildHistory => History.Value.Builds;

    private static (List<string>, List<string>, bool, bool, bool) Track()
    {
        var path = Path.Combine(Storage.FileSystem.AppDataDirectory, "versiontracking.json");
        var history = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(path))
            : new Dictionary<string, List<string>> { ["versions"] = new(), ["builds"] = new() };
        var firstEver = history["versions"].Count == 0;
        var firstForVersion = !history["versions"].Contains(CurrentVersion);
        var firstForBuild = !history["builds"].Contains(CurrentBuild);
        if (firstForVersion)
        {
            history["versions"].Add(CurrentVersion);
        }

        if (firstForBuild)
        {
            history["builds"].Add(CurrentBuild);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(history));
        return (history["versions"], history["builds"], firstEver, firstForVersion, firstForBuild);
    }
}
