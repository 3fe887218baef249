/*
 * A persistable store of system-level values: boot and upgrade times, prompt flags and
 * notification hub registration ids.
 */
using System.Collections.Generic;

namespace Cytebex.Platform.Data
{
    public interface ISystemDAO : IPersistantDAO
    {
        ISystemData SystemData { get; }
    }

    public interface ISystemData
    {
        System.DateTime? BootDateTime { get; set; }
        bool? ShouldShowLocationRationaleDialog { get; set; }
        bool? ShouldCheckBatteryOptimization { get; set; }
        System.DateTime? IgnoreBatteryOptimizationDisplayDateTime { get; set; }
        System.DateTime? AppUpgradedDateTime { get; set; }
        /// <summary>
        /// NotificationHub reads these two lists, replaces them or sets them to null, then calls
        /// Save on the owning DAO.
        /// </summary>
        List<string> RegIds { get; set; }
        List<string> NGQ1RegIds { get; set; }
    }
}
