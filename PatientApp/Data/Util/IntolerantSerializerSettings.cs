using System;
using Cytebex.Services.Platform.Logging;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PatientApp.Data.Util
{
    /// <summary>
    /// Strict settings: JSON members the target type lacks, and all other errors, end
    /// deserialization with an exception.
    /// </summary>
    [ExcludeFromCodeCoverage]
    class IntolerantSerializerSettings : JsonSerializerSettings
    {
        /// <summary>
        /// Creates settings for an intolerant serialization, meaning that all errors cause exceptions to be thrown.
        /// </summary>
        /// <param name="onError">Optional error handler that is passed each error event.</param>
        public IntolerantSerializerSettings(Action<ErrorEventArgs> onError = null)
        {
            if (onError == null)
            {
                onError = DefaultErrorHandler;
            }

            NullValueHandling = NullValueHandling.Ignore;
            MissingMemberHandling = MissingMemberHandling.Error;

            // A custom handler that does not set Handled still ends with Json.NET throwing the
            // error.
            Error = (sender, errorEventArgs) => onError(errorEventArgs);
        }

        private void DefaultErrorHandler(ErrorEventArgs errorEventArgs)
        {
            Log.Error(LogEnum.PIM_SERIALIZER_ERROR, errorEventArgs.ErrorContext.Error);
            throw errorEventArgs.ErrorContext.Error;
        }
    }
}
