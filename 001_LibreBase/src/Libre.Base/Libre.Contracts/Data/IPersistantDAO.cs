namespace Cytebex.Core.Data;

public interface IPersistantDAO
{
    void Save();
    Task SaveAsync();
}
