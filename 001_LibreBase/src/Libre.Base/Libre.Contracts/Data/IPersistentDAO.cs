/*
 * Contract for data objects that persist themselves, synchronously or asynchronously.
 */
namespace Cytebex.Core.Data;

public interface IPersistentDAO
{
    void Save();
    Task SaveAsync();
}
