using Cytebex.Core.Data;

namespace Cytebex.Platform.Data
{
    /// <summary>
    /// Persists the platform settings that the cloud may change
    /// </summary>
    public interface IRemotePlatformConfigDAO : IPersistentDAO
    {
        RemotePlatformConfigData RemotePlatformConfigData { get; }
    }
}
