using Cytebex.Core.Data;

namespace Cytebex.Platform.Security.Data
{
    /// <summary>
    /// Persists the app's own keys and certificates
    /// </summary>
    public interface ISecurityDAO : IPersistentDAO
    {
        ISecurityData SecurityData { get; }
    }
}
