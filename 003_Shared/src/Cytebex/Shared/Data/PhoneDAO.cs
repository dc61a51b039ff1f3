using System.Globalization;
using Cytebex.Core.Repository;
using Cytebex.Platform.Configuration;
using Newtonsoft.Json;

namespace Cytebex.Shared.Data;

/// <summary>
/// The phone's data: the current data read from the phone, and the data last updated, which is persisted
/// </summary>
public class PhoneDAO : Properties<PhoneData>, IPhoneDAO
{
    public override string Key => "PhoneData";

    public IPhoneData PreviousPhoneData => NewObject;

    public IPhoneData CurrentPhoneData
    {
        get
        {
            var configuration = ServiceUtil.Get<IConfiguration>();
            var screen = configuration.MobileDeviceScreenMetrics;
            return new PhoneData
            {
                AppVer = configuration.ApplicationVersionString,
                AppModel = configuration.IsDebug ? "alpha" : "release",
                Os = configuration.MobileDeviceOSName.ToLowerInvariant(),
                OsVer = configuration.MobileDeviceOSVersion,
                Make = configuration.MobileDeviceManufacturer,
                Model = configuration.MobileDeviceModel,
                Locale = configuration.AppLocale?.Replace('_', '-'),
                ScreenDensity = screen.Density.ToString(CultureInfo.InvariantCulture),
                ScreenHeight = screen.Height.ToString(CultureInfo.InvariantCulture),
                ScreenWidth = screen.Width.ToString(CultureInfo.InvariantCulture),
                LastSuccessfulAppUpgrade = NewObject.LastSuccessfulAppUpgrade,
                AppSwUpgradeStatus = NewObject.AppSwUpgradeStatus,
                Mtx = NewObject.Mtx,
                UniqueIdentifier = configuration.UniqueDeviceIdentifier,
                ServerRegion = NewObject.ServerRegion,
                Jurisdiction = configuration.ApplicationJurisdiction
            };
        }
    }

    public bool PhoneDataChanged(IPhoneData phoneDataToCompare = null, IPhoneData previousPhoneData = null)
    {
        return JsonConvert.SerializeObject(phoneDataToCompare ?? CurrentPhoneData) != JsonConvert.SerializeObject(previousPhoneData ?? PreviousPhoneData);
    }

    public void UpdatePhoneData(IPhoneData phoneDataToUpdate = null)
    {
        lock (this) JsonConvert.PopulateObject(JsonConvert.SerializeObject(phoneDataToUpdate ?? CurrentPhoneData), NewObject);
        Save();
    }
}
