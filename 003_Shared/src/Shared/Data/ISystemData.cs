using System;
using System.Collections.Generic;

namespace Cytebex.Shared.Data
{
    /// <summary>
    /// Phone-system facts the app keeps between runs
    /// </summary>
    public interface ISystemData
    {
        DateTime? BootDateTime { get; set; }

        bool? ShouldShowLocationRationaleDialog { get; set; }

        bool? ShouldCheckBatteryOptimization { get; set; }

        DateTime? IgnoreBatteryOptimizationDisplayDateTime { get; set; }

        DateTime? AppUpgradedDateTime { get; set; }

        List<string> RegIds { get; set; }

        List<string> NGQ1RegIds { get; set; }
    }
}
