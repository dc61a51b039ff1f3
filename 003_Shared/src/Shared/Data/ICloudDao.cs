using Cytebex.Core.Data;

namespace Cytebex.Shared.Data
{
    public interface ICloudDAO : IPersistantDAO
    {
        ICloudData CloudData { get; }
    }
}
