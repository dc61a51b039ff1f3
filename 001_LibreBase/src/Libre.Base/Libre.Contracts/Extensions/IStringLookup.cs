/*
 * Contract for read-only string lookup by key, with a resource-update notification.
 */
namespace Cytebex.Core.Extensions;

public interface IStringLookup
{
    string this[string key] { get; }
    void OnResourceUpdate(string baseName, string resourceDir, string language);
}
