namespace Cytebex.Core.Data;

/// <summary>
/// Marks a DAO that keeps its data in memory only
/// </summary>
public interface IInMemoryDAO
{
}
