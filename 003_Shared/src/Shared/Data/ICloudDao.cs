/*
 * Persisted access to the cloud data aggregate exposed through CloudData.
 */
using Cytebex.Core.Data;

namespace Cytebex.Shared.Data
{
    public interface ICloudDAO : IPersistentDAO
    {
        ICloudData CloudData { get; }
    }
}
