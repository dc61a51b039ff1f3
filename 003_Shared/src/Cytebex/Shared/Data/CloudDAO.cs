/*
 * Persists CloudData under the storage key "CloudData" and exposes the lazily loaded instance.
 */
namespace Cytebex.Shared.Data;

public class CloudDAO : Properties<CloudData>, ICloudDAO
{
    public override string Key => "CloudData";

    public ICloudData CloudData => NewObject;
}
