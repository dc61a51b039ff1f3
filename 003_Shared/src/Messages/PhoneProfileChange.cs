using Cytebex.Core.Logging;
using Cytebex.Platform;
using Cytebex.Shared.Data;
using Newtonsoft.Json;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// Sent at application startup to update the phone profile.
    /// </summary>
    public class PhoneProfileChange : AppLifeEvent
    {
        /// <summary>
        /// Parameterless form for deserialization. It leaves every field at its default.
        /// </summary>
        public PhoneProfileChange()
        {
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        /// <summary>
        /// Wire value of "type". Both constructors report it.
        /// </summary>
        public override string Type => "phoneProfileChange";

        /// <summary>
        /// The version name of the App.
        /// </summary>
        [JsonProperty(PropertyName = "appVersion")]
        public string AppVersion { get; set; }

        /// <summary>
        /// The phone model.
        /// </summary>
        [JsonProperty(PropertyName = "appModel")]
        public string AppModel { get; set; }

        /// <summary>
        /// The operating system.
        /// </summary>
        [JsonProperty(PropertyName = "os")]
        public string Os { get; set; }

        /// <summary>
        /// The operating system version.
        /// </summary>
        [JsonProperty(PropertyName = "osVersion")]
        public string OsVersion { get; set; }

        /// <summary>
        /// The phone manufacturer.
        /// </summary>
        [JsonProperty(PropertyName = "manufacturer")]
        public string Manufacturer { get; set; }

        /// <summary>
        /// The carrier name for phones with single/multi-sim cards.
        /// </summary>
        [JsonProperty(PropertyName = "mtx")]
        public string Mtx { get; set; }

        /// <summary>
        /// The phone's IMEI.
        /// </summary>
        [JsonProperty(PropertyName = "IMEINumber")]
        public string IMEINumber { get; set; }

        /// <summary>
        /// The build package.
        /// </summary>
        [JsonProperty(PropertyName = "buildModel")]
        public string BuildModel { get; set; }

        /// <summary>
        /// The data bucket that describes the user's Pixel Density.
        /// </summary>
        [JsonProperty(PropertyName = "screen")]
        public string Screen { get; set; }

        /// <summary>
        /// The current locale of the application.
        /// </summary>
        [JsonProperty(PropertyName = "locale")]
        public string Locale { get; set; }

        /// <summary>
        /// The jurisdiction that describes the current regional server.
        /// </summary>
        [JsonIgnore]
        public string ServerRegion { get; set; }

        /// <summary>
        /// Auto Time setting on the phone (<see cref="AutoTimeSettingType"/>.
        /// </summary>
        [JsonProperty(PropertyName = "autoTimeEnabled")]
        public int AutoTimeEnabled { get; set; }

        /// <summary>
        /// Indicates success or failure of the processing of the message.
        /// </summary>
        [JsonProperty(PropertyName = "result")]
        public int Result { get; set; }

        /// <summary>
        /// Provides additional information when the processing fails.
        /// </summary>
        [JsonProperty(PropertyName = "resultDescription")]
        public string ResultDescription { get; set; }

        /// <summary>
        /// phoneData is dereferenced without a check, so it must not be null. This constructor does
        /// not chain to the parameterless one; chaining would log C0771 twice.
        /// </summary>
        public PhoneProfileChange(IPhoneData phoneData, AutoTimeSettingType autoTimeSetting, int resultCode, string resultDescription)
        {
            // Logged before any field is copied, so the entry carries only Type and AppTime.
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });

            AppVersion = phoneData.AppVer;
            AppModel = phoneData.AppModel;
            Os = phoneData.Os;
            OsVersion = phoneData.OsVer;
            // The enum is sent as its underlying integer, not its name.
            AutoTimeEnabled = (int)autoTimeSetting;
            Screen = phoneData.ScreenDensity;
            Manufacturer = phoneData.Make;
            Mtx = phoneData.Mtx;
            // The phone's unique identifier is sent under the "IMEINumber" key.
            IMEINumber = phoneData.UniqueIdentifier;
            BuildModel = phoneData.Model;
            Locale = phoneData.Locale;
            // Kept on the object but marked JsonIgnore, so it is never sent.
            ServerRegion = phoneData.ServerRegion;
            AutoTimeEnabled = (int)autoTimeSetting;
            Result = resultCode;
            ResultDescription = resultDescription;
        }
    }
}
