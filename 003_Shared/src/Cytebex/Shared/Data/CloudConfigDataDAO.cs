/*
 * Persists CloudConfigData under the storage key "CloudConfigData" and exposes the lazily loaded
 * instance.
 */
namespace Cytebex.Shared.Data;

public class CloudConfigDataDAO : Properties<CloudConfigData>, ICloudConfigDataDAO
{
    public override string Key => "CloudConfigData";

    public ICloudConfigData CloudConfigData => NewObject;
}
