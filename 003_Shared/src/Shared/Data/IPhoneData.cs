using System;
using Cytebex.Core.Data;

namespace Cytebex.Shared.Data
{
    /// <summary>
    /// Phone data that is sent back to the server for diagnostic purposes.  This is only phone specific settings.
    /// </summary>
    public interface IPhoneData
    {
        /// <summary>
        /// App Version (always XX.YY.ZZZZ)
        /// </summary>
        string AppVer { get; set; }

        /// <summary>
        /// App Model (alpha,beta,release)
        /// </summary>
        string AppModel { get; set; }

        /// <summary>
        /// OS (android, iphone)
        /// </summary>
        string Os { get; set; }

        /// <summary>
        /// Raw OS version, can be manufacturer specific depending on OS.
        /// </summary>
        string OsVer { get; set; }

        string Make { get; set; }

        string Model { get; set; }

        /// <summary>
        /// The device locale. Base on language and country ex. en-US
        /// </summary>
        string Locale { get; set; }

        string ScreenDensity { get; set; }

        string ScreenHeight { get; set; }

        string ScreenWidth { get; set; }

        DateTimeOffset? LastSuccessfulAppUpgrade { get; set; }

        int? AppSwUpgradeStatus { get; set; }

        /// <summary>
        /// Latest version received in server/status response from azure.
        /// </summary>
        string Mtx { get; set; }

        /// <summary>
        /// A unique identifier associated with the phone
        /// </summary>
        string UniqueIdentifier { get; set; }

        string PackageId { get; set; }

        /// <summary>
        /// ServerRegion and Jurisdiction also exist on IAppConfigData. The two copies are separate
        /// properties.
        /// </summary>
        string ServerRegion { get; set; }

        string Jurisdiction { get; set; }

        /// <summary>
        /// Returns a separate IPhoneData, which can be compared with the current one.
        /// </summary>
        IPhoneData Clone();
    }
}
