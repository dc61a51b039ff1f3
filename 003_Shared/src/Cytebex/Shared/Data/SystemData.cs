/*
 * Holds system-level flags, timestamps and registration ids for JSON storage. Nullable types let
 * null mean "never set", which is distinct from false or a real date. NGQ1RegIds is excluded from
 * JSON, so it exists only in memory and is lost after a reload.
 */
using System;
using System.Collections.Generic;
using Cytebex.Core.Extensions;
using Newtonsoft.Json;

namespace Cytebex.Shared.Data;

public class SystemData : ISystemData
{
    [JsonProperty(PropertyName = "bootDateTime")]
    public DateTime? BootDateTime { get; set; }

    [JsonProperty(PropertyName = "shouldShowLocationRationaleDialog")]
    public bool? ShouldShowLocationRationaleDialog { get; set; }

    [JsonProperty(PropertyName = "shouldCheckBatteryOptimization")]
    public bool? ShouldCheckBatteryOptimization { get; set; }

    [JsonProperty(PropertyName = "ignoreBatteryOptimizationDisplayDateTime")]
    public DateTime? IgnoreBatteryOptimizationDisplayDateTime { get; set; }

    /// <summary>
    /// The stored key keeps the exact spelling "appUpgdradedDateTime"; changing it would stop
    /// existing saved values from loading.
    /// </summary>
    [JsonProperty(PropertyName = "appUpgdradedDateTime")]
    public DateTime? AppUpgradedDateTime { get; set; }
    
    [JsonProperty(PropertyName = "regIds")]
    public List<string> RegIds { get; set; }

    /// <summary>
    /// Because this list is ignored by JSON, it comes back null after a reload.
    /// </summary>
    [JsonIgnore]
    public List<string> NGQ1RegIds { get; set; }

    /// <summary>
    /// Prefixes the type name to the PropertyList output.
    /// </summary>
    public override string ToString() => $"{GetType()}={this.PropertyList()}";
}
