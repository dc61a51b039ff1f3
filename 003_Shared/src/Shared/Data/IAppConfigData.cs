/*
 * App configuration values; most numeric settings are nullable ints, so consumers must handle the
 * unset case.
 */
using Newtonsoft.Json;

namespace Cytebex.Shared.Data
{
    public interface IAppConfigData
    {
        string AzureId { get; set; }

        int? PairingTimeout { get; set; }

        int? ActivationCodeLength { get; set; }

        int? MinAvailableStorage { get; set; }

        int? MaxQueueDepth { get; set; }

        ServerEnvironmentData ServerEnvironmentData { get; set; }

        int? BatteryOptimizationRedisplayInterval { get; set; }
        ConnectivityCheckConfig ConnectivityCheckConfig { get; set; }

        int? ComplianceFreq { get; set; }

        string ServerRegion { get; set; }
        string Jurisdiction { get; set; }
    }
}
