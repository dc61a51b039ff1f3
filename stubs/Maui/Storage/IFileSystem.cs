// Stand-in for Microsoft.Maui.Storage.IFileSystem (MAUI Essentials).
namespace Microsoft.Maui.Storage;

public interface IFileSystem
{
}
