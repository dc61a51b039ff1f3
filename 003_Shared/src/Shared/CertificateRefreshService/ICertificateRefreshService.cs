/*
 * Declares the two refresh kinds and the refresh service contract. Initialize takes the
 * MerlinDotNet client and a DPS retry count. The contract also exposes a DpsFailed flag, methods
 * for refreshing each credential and for IoT hub provisioning, and a global config request.
 */
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Cytebex.Shared.MerlinDotNetService;

namespace Cytebex.Shared.CertificateRefreshService
{
    public enum CertificateRefreshType
    {
        PIR,
        Relationship
    }

    public interface ICertificateRefreshService
    {
        bool DpsFailed { get; }

        void Initialize(IMerlinDotNet merlinDotNetService, int dpsRetryCount);

        Task<CertificateRefreshResult> RefreshPatientAppIdentityRecordAsync();

        Task<CertificateRefreshResult> RefreshPatientAppRelationshipKeyAsync();

        Task<X509Certificate2> ProvisionIoTHubDeviceForPirRefreshAsync();

        Task<bool> RequestGlobalConfigForCertificateRefresh();
    }
}
