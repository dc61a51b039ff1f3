/*
 * Represents the "ehdPermissionUpdate" app life event, adding a list of usage permission strings
 * to the inherited event fields.
 */
using Cytebex.Core.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// EHD Permission Update. Is an ALE.
    /// </summary>
    public class EHDPermissionUpdate : AppLifeEvent
    {
        public EHDPermissionUpdate()
        {
            // AppTime is already set here, because base-class initializers run before this
            // constructor body.
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        public override string Type => "ehdPermissionUpdate";

        [JsonProperty(PropertyName = "usagePermissions")]
        public IEnumerable<string> UsagePermissions { get; set; }
    }
}
