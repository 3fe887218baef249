/*
 * Lists the fixed set of categories that log entries can be filed under.
 */
using Newtonsoft.Json;

namespace Cytebex.Platform.Logging.Shared
{
    public enum LogCategoryEnum
    {
        /// <summary>
        /// Members get implicit values from 0 in declared order, so inserting or reordering shifts
        /// the numbers of later members.
        /// </summary>
        GENERAL, DEVICE_IO, PERFORMANCE, REPROVISIONING, NAVIGATION_LOG, ENVIRONMENT, APP_UPGRADE, BACKGROUND, REACHABILITY, UPLOAD_LOG,
        LIFECYCLE, UPLOAD_SR, COMPLIANCE, REFRESH_PIR, REFRESH_RELATIONSHIP, LOCALIZATION, ETP, PROFILE_UPDATE, REFRESH_CREDENTIAL,
        CDN, WEB_VIEW, PUSH_NOTIFICATION
    }
}
