/*
 * Holds BLE session parameters (connect retries, supervision timeouts, latencies, connection
 * intervals for normal and low-battery modes, MTU and advertising intervals) bound to JSON keys by
 * Newtonsoft.Json attributes. Every property is a plain settable int, and ToString dumps them all
 * as compact JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Platform.IMD.Data;

public class SessionAttributes
{
    /// <summary>
    /// Constant -1 for callers to mark a value as invalid; properties here start at 0, not -1, when
    /// the JSON omits their key.
    /// </summary>
    public const int Invalid = -1;

    [JsonProperty("connectRetryTimeout")]
    public int ConnectRetryTimeout { get; set; }

    [JsonProperty("supervisionTimeoutDelay")]
    public int SupervisionTimeoutDelay { get; set; }

    [JsonProperty("interConnectRetryTimeout")]
    public int InterConnectRetryTimeout { get; set; }

    [JsonProperty("lowBattSupervisionTimeout")]
    public int LowBattSupervisionTimeout { get; set; }

    [JsonProperty("lowBattLatency")]
    public int LowBattLatency { get; set; }

    [JsonProperty("lowBattMaxInterval")]
    public int LowBattMaxInterval { get; set; }

    [JsonProperty("lowBattMinInterval")]
    public int LowBattMinInterval { get; set; }

    [JsonProperty("normalSupervisionTimeout")]
    public int NormalSupervisionTimeout { get; set; }

    [JsonProperty("normalLatency")]
    public int NormalLatency { get; set; }

    [JsonProperty("normalMaxInterval")]
    public int NormalMaxInterval { get; set; }

    [JsonProperty("normalMinInterval")]
    public int NormalMinInterval { get; set; }

    [JsonProperty("osBondConfirmTimeout")]
    public int OsBondConfirmTimeout { get; set; }

    [JsonProperty("linkEncryptionYieldTimeout")]
    public int LinkEncryptionYieldTimeout { get; set; }

    [JsonProperty("attMTU")]
    public int AttMtu { get; set; }

    [JsonProperty("findDevicesRetryTimeout")]
    public int FindDevicesRetryTimeout { get; set; }

    /// <summary>
    /// The V2 connection-parameter keys are separate JSON fields from the earlier normal and
    /// low-battery ones; both sets are kept and neither overrides the other here.
    /// </summary>
    [JsonProperty("connParamsNormalMinIntervalV2")]
    public int ConnParamsNormalMinIntervalV2 { get; set; }

    [JsonProperty("connParamsNormalMaxIntervalV2")]
    public int ConnParamsNormalMaxIntervalV2 { get; set; }

    [JsonProperty("connParamsNormalLatencyV2")]
    public int ConnParamsNormalLatencyV2 { get; set; }

    [JsonProperty("connParamsNormalSupervisionTimeoutV2")]
    public int ConnParamsNormalSupervisionTimeoutV2 { get; set; }

    [JsonProperty("connParamsLowBattMinIntervalV2")]
    public int ConnParamsLowBattMinIntervalV2 { get; set; }

    [JsonProperty("connParamsLowBattMaxIntervalV2")]
    public int ConnParamsLowBattMaxIntervalV2 { get; set; }

    [JsonProperty("connParamsLowBattLatencyV2")]
    public int ConnParamsLowBattLatencyV2 { get; set; }

    [JsonProperty("connParamsLowBattSupervisionTimeoutV2")]
    public int ConnParamsLowBattSupervisionTimeoutV2 { get; set; }

    /// <summary>
    /// This key alone starts with a capital letter, so serialization writes it as
    /// AdvIntTargetWindowDelta rather than in camelCase.
    /// </summary>
    [JsonProperty("AdvIntTargetWindowDelta")]
    public int AdvIntTargetWindowDelta { get; set; }

    /// <summary>
    /// The ICM1 and ICM2 pairs hold separate advertising-interval and connect-retry values; this
    /// class does not choose between them.
    /// </summary>
    [JsonProperty("advIntICM1")]
    public int AdvIntICM1 { get; set; }

    [JsonProperty("advIntICM2")]
    public int AdvIntICM2 { get; set; }

    [JsonProperty("connectRetriesICM1")]
    public int ConnectRetriesICM1 { get; set; }

    [JsonProperty("connectRetriesICM2")]
    public int ConnectRetriesICM2 { get; set; }

    /// <summary>
    /// Prints the runtime type name, '=', then every property as one-line JSON under its attribute
    /// key.
    /// </summary>
    public override string ToString()
    {
        return $"{GetType()}={JObject.FromObject(this).ToString(Formatting.None)}";
    }
}
