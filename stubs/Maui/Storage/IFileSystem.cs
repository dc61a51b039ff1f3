// Stand-in for Microsoft.Maui.Storage.IFileSystem (MAUI Essentials).
namespace Microsoft.Maui.Storage;

public interface IFileSystem
{
    string CacheDirectory { get; }

    string AppDataDirectory { get; }

    Task<bool> AppPackageFileExistsAsync(string filename);

    Task<Stream> OpenAppPackageFileAsync(string filename);
}
