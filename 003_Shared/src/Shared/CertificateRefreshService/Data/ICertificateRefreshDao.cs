/*
 * Contract for persisted certificate refresh state, plus a Reset that clears it.
 */
using Cytebex.Core.Data;

namespace Cytebex.Shared.CertificateRefreshService.Data
{
    public interface ICertificateRefreshDAO : IPersistentDAO
    {
        ICertificateRefreshData CertificateRefreshData { get; }

        void Reset();
    }
}
