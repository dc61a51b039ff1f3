/*
 * Groups the per-service Azure configuration objects for IoT hub, notification hub, logs,
 * certificate refresh and in-app update.
 */
using Cytebex.Core.Data;
using Newtonsoft.Json;

namespace Cytebex.Shared.Data
{
    public interface IAzureConfigData
    {
        #region Azure Entities

        IotHubConfig IotHubConfig { get; set; }

        NotificationHubConfig NotificationHubConfig { get; set; }
        LogsConfig LogsConfig { get; set; }

        CertificateRefreshConfig CertificateRefreshConfig { get; set; }
        InAppUpdateConfig InAppUpdateConfig { get; set; }
        #endregion
    }
}
