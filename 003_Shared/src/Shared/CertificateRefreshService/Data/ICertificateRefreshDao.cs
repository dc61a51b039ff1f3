using Cytebex.Core.Data;

namespace Cytebex.Shared.CertificateRefreshService.Data
{
    public interface ICertificateRefreshDAO : IPersistantDAO
    {
        ICertificateRefreshData CertificateRefreshData { get; }

        void Reset();
    }
}
