// Stand-in for Microsoft.Maui.Storage.FileSystem (MAUI Essentials): the app's data folder is
// the folder named by env CYTEBEX_HOME, else ".cytebex" in the user's home; the cache is a folder in it.
namespace Microsoft.Maui.Storage;

public static class FileSystem
{
    public static string AppDataDirectory => Directory.CreateDirectory(
        Environment.GetEnvironmentVariable("CYTEBEX_HOME") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cytebex")).FullName;

    public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(AppDataDirectory, "cache")).FullName;

    public static Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
}
