using Cytebex.Core.Data;

namespace Cytebex.Platform.IMD.Data;

/// <summary>
/// Persists the paired implant's data
/// </summary>
public interface IDeviceDAO : IPersistentDAO
{
    IDeviceData DeviceData { get; }

    /// <summary>
    /// Forgets the implant and its bond
    /// </summary>
    void Reset();
}
