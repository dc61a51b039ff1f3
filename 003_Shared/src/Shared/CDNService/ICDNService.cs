/*
 * Contract for the CDN configuration service; SetBearerTokens and SetScopeId supply values that
 * SetAzureEnvironment later persists.
 */
using Cytebex.Shared.CDNService.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cytebex.Shared.CDNService
{
    public interface ICDNService
    {
        bool SetAzureEnvironment(Data.Environment azureEnvironment);

        Task<CDNResponse> RequestAzureConfiguration(string cdnUrl);

        void SetBearerTokens(string azureDataURLBearerToken, Dictionary<string, string> prebondingLogURLBearerTokens );

        void SetScopeId(string scopeId);
    }
}
