/*
 * Persistable store for system values such as boot time, dialog flags, upgrade time and a counter,
 * exposed through ISystemData.
 */
using System;

namespace Cytebex.Services.Platform.Data
{
    public interface ISystemDAO: IPersistantDAO
    {
        ISystemData SystemData { get; }
    }
    public interface ISystemData
    {
        DateTime? BootDateTime { get; set; }
        bool? ShouldShowLocationRationaleDialog { get; set; }
        bool? ShouldCheckBatteryOptimization { get; set; }
        DateTime? IgnoreBatteryOptimizationDisplayDateTime { get; set; }
        /// <summary>
        /// Unlike its nullable siblings, this counter is a plain int and defaults to zero.
        /// </summary>
        int AppInsightsCounter { get; set; }
        DateTime? AppUpgdradedDateTime { get; set; }
    }
}
