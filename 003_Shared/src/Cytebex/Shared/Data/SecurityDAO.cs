/*
 * Persists SecurityData under the key "SecurityData" and exposes the cached instance.
 */
using Cytebex.Core.Data;
using Cytebex.Platform.Security.Data;

namespace Cytebex.Shared.Data;

public class SecurityDAO : Properties<SecurityData>, ISecurityDAO
{
    public ISecurityData SecurityData => NewObject;

    public override string Key => "SecurityData";
}
