/*
 * Persists SystemData under the key "SystemData" and exposes the cached instance.
 */
using Cytebex.Core.Data;
using Cytebex.Platform.Data;

namespace Cytebex.Shared.Data;

public class SystemDAO : Properties<SystemData>, ISystemDAO
{
    public override string Key => "SystemData";

    public ISystemData SystemData => NewObject;
}
