/*
 * Sends each log entry to the cloud service found through ServiceUtil, also reports any attached
 * exception in encrypted form, and uploads then purges stored logs on flush.
 */
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Logging;
using PatientApp.Cloud;

namespace PatientApp.Logging
{
    public class AzureLogListener : LogListener
    {
        public override void Write(LogEntry logEntry)
        {
            ServiceUtil.Get<ICloud>().TrackLog(logEntry);

            // The null-conditional guards only this check; TrackLog above has already received the
            // entry.
            if (logEntry?.Exception != null)
            {
                ServiceUtil.Get<ICloud>().TrackEncryptedException(logEntry.Exception, false);
            }
        }

        public override void Flush()
        {
            ServiceUtil.Get<ICloud>().UploadAndPurgeLogs();
        }
    }
}
