using System;
using Cytebex.Services.Platform.Logging;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PatientApp.Data.Util
{
    /// <summary>
    /// Lenient settings: unknown members are skipped silently, and other errors are logged and
    /// skipped by default.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class TolerantSerializerSettings : JsonSerializerSettings
    {
        /// <summary>
        /// Creates settings for a tolerant serialization, meaning that some errors do not cause exceptions to be thrown.
        /// This allows the parser to continue in spite of these errors.
        /// </summary>
        /// <param name="onError">Optional error handler that is passed each error event.</param>
        public TolerantSerializerSettings(Action<ErrorEventArgs> onError = null)
        {
            if (onError == null)
            {
                onError = DefaultErrorHandler;
            }

            NullValueHandling = NullValueHandling.Ignore;
            MissingMemberHandling = MissingMemberHandling.Ignore;

            // A custom handler must set Handled itself; otherwise Json.NET throws, as with strict
            // settings.
            Error = (sender, errorEventArgs) => onError(errorEventArgs);
        }

        private void DefaultErrorHandler(ErrorEventArgs errorEventArgs)
        {
            Log.Error(LogEnum.PIM_TOLERANT_ERROR, errorEventArgs.ErrorContext.Error, args: errorEventArgs.CurrentObject);
            // Marking the error handled makes Json.NET skip the faulty value and keep parsing.
            errorEventArgs.ErrorContext.Handled = true;
        }
    }
}
