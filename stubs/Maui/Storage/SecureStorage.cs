// Stand-in for Microsoft.Maui.Storage.SecureStorage (MAUI Essentials): the values are kept in a
// file of the app's data folder, which on this desktop stands for the platform's protected storage.
using System.Text.Json;

namespace Microsoft.Maui.Storage;

public static class SecureStorage
{
    private static readonly object Lock = new();

    private static string StorePath => Path.Combine(FileSystem.AppDataDirectory, "securestorage.json");

    public static Task<string> GetAsync(string key)
    {
        lock (Lock)
        {
            return Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);
        }
    }

    public static Task SetAsync(string key, string value)
    {
        lock (Lock)
        {
            var values = Read();
            values[key] = value;
            File.WriteAllText(StorePath, JsonSerializer.Serialize(values));
            return Task.CompletedTask;
        }
    }

    private static Dictionary<string, string> Read() => File.Exists(StorePath)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StorePath))
        : new Dictionary<string, string>();
}
