using Cytebex.Platform.Data;

namespace Cytebex.Shared.Data;

public class RemotePlatformConfigDAO : Properties<RemotePlatformConfigData>, IRemotePlatformConfigDAO
{
    public override string Key => "RemotePlatformConfigData";

    public RemotePlatformConfigData RemotePlatformConfigData => NewObject;
}
