using Cytebex.Core.Data;

namespace Cytebex.Shared.Data
{
    public interface ISystemDAO : IPersistentDAO
    {
    }
}
