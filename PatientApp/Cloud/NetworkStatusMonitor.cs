/*
 * Controls the network-problem local notification. Success cancels a showing notification and,
 * when today's date is not yet stored or a cancel happened, reschedules it one compliance delay
 * ahead and stores today's date as LastSuccessfulLog. ScheduleNotification schedules from that
 * stored date. Both methods share one lock over the stored date and the notification, and both log
 * and swallow exceptions.
 */
using System;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.LocalNotification;
using PatientApp.Features.Shared;
using PatientApp.PIM;
using PatientApp.PIM.Data;
using PatientApp.PIM.Profiles;

namespace PatientApp.Cloud
{
    public class NetworkStatusMonitor
    {
        private readonly object networkProblemLock = new object();

        /// <summary>
        /// Does nothing, so a failure leaves any scheduled notification untouched.
        /// </summary>
        public void Error()
        {
        }

        public void Success(int buffer = 10)
        {
            try
            {
                IPimDAO pimDAO = Repository.Get<IPimDAO>();
                lock (networkProblemLock)
                {
                    bool shouldSave = false;
                    // An active notification is cancelled, and shouldSave forces the reschedule
                    // below even when today's date is already stored.
                    if (NotificationFactory.IsNotificationActive(NotificationFactory.NetworkProblem))
                    {
                        Log.Debug(LogEnum.System, null, NotificationFactory.NetworkProblem.Id);
                        NotificationFactory.CancelNotification(NotificationFactory.NetworkProblem);
                        shouldSave = true;
                    }

                    // Without a system profile there is no delay to use, so nothing is
                    // rescheduled, though a cancel above still stands.
                    SystemProfile profile = ServiceUtil.Get<IPIM>().SystemProfile;
                    if (profile != null)
                    {
                        // If the last successful upload was not today...
                        if (pimDAO.PimData.LastSuccessfulLog.Date != DateTime.Today.Date || shouldSave)
                        {
                            Notification notification = NotificationFactory.NetworkProblem;
                            // A ComplianceNotificationDelay of 3 days gives 259200 seconds, so the
                            // notification fires three days after now.
                            notification.IntervalSeconds =
                                (long)TimeSpan.FromDays(profile.ComplianceNotificationDelay).TotalSeconds;

                            DateTime fireTime = DateTimeOffset.Now.LocalDateTime.AddSeconds(notification.IntervalSeconds.Value);

                            NotificationFactory.ShowNotification(notification, fireTime);

                            // Only the date is kept, so later calls that day skip this block
                            // unless a notification was cancelled.
                            pimDAO.PimData.LastSuccessfulLog = DateTime.Today.Date;
                            pimDAO.Save();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.Notification, e);
            }
        }

        public void ScheduleNotification()
        {
            try
            {
                IPimDAO pimDAO = Repository.Get<IPimDAO>();
                lock (networkProblemLock)
                {
                    SystemProfile profile = ServiceUtil.Get<IPIM>().SystemProfile;
                    if (profile != null)
                    {
                        Notification notification = NotificationFactory.NetworkProblem;
                        notification.IntervalSeconds = (long)TimeSpan.FromDays(profile.ComplianceNotificationDelay).TotalSeconds;
                        // The fire time counts from midnight of the stored date: a stored date of
                        // the 10th with a 3-day delay fires at midnight on the 13th.
                        DateTime fireTime = pimDAO.PimData.LastSuccessfulLog.Date.AddSeconds(notification.IntervalSeconds.Value);
                        // If that fire time is not after today's midnight, the deadline has
                        // passed, so the else branch fires one full delay from now and stores
                        // today.
                        if (fireTime > DateTime.Today.Date)
                        {
                            NotificationFactory.ShowNotification(notification, fireTime);
                        }
                        else
                        {
                            fireTime = DateTimeOffset.Now.LocalDateTime.AddSeconds(notification.IntervalSeconds.Value);
                            NotificationFactory.ShowNotification(notification, fireTime);
                            pimDAO.PimData.LastSuccessfulLog = DateTime.Today.Date;
                            pimDAO.Save();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.Notification, e);
            }
        }
    }
}
