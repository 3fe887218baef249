/*
 * Routes Prism framework log messages into the platform log, always at Debug level; category and
 * priority are ignored.
 */
using Cytebex.Services.Platform.Logging;
using Prism.Logging;

namespace PatientApp.Logging
{
    public class PrismLogger : ILoggerFacade
    {
        public void Log(string message, Category category, Priority priority)
        {
            Cytebex.Services.Platform.Logging.Log.Debug($"{message}");
        }
    }
}
