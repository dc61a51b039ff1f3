/*
 * Contract for an upgrade response with a user record id, a public key string, an identity record
 * and provisioning service info.
 */
using Cytebex.Shared.CDNService.Data;
namespace Cytebex.Shared.MerlinDotNetService.Data;

public interface IBaseUpgradeResponse
{
    long UserRecordId { get; set; }
    string MerlinAuthPublicKey { get; set; }
    string PatientAppIdentityRecord { get; set; }
    ProvisioningServiceInfo ProvisioningServiceInfo { get; set; }
}
