using Cytebex.Core.Data;

namespace Cytebex.Shared.Data
{
    /// <summary>
    /// A DAO handler for device specific configuration. Non dao version can be found in
    /// <see cref="ICloudData" />.
    /// </summary>
    /// <seealso cref="Cytebex.Core.Data.IPersistentDAO" />
    public interface ICloudConfigDataDAO : IPersistentDAO
    {
        ICloudConfigData CloudConfigData { get; }
    }
}
