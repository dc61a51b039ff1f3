using Cytebex.Core.Data;
using Cytebex.Core.Logging;
using Cytebex.Shared.Data;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.IoTService.Handlers;

/// <summary>
///   The device twin handler: the twin's desired properties hold the cloud data that the cloud wants the app to use
/// </summary>
public class CloudDataTwinHandler : DeviceTwinHandler
{
    private readonly CloudDataPropertyHandler cloudDataPropertyHandler = new();

    /// <summary>
    ///   Applies the desired cloud data that differs from the app's cloud data, and saves it when a value changed
    /// </summary>
    /// <param name="deviceTwin">The desired properties of the device twin.</param>
    public override void HandleDeviceTwin(JObject deviceTwin)
    {
        var cloudDao = Repository.Get<ICloudDAO>();
        if (this.cloudDataPropertyHandler.Apply(deviceTwin, cloudDao.CloudData))
        {
            cloudDao.Save();
            Log.Info(LogEnum.C1507, nameof(HandleDeviceTwin), deviceTwin["$version"]);
        }
        else
        {
            Log.Debug(LogEnum.C1508, nameof(HandleDeviceTwin), deviceTwin["$version"]);
        }
    }
}
