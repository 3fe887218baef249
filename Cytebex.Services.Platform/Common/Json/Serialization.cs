/*
 * Holds two shared, tolerant Json.NET configurations. Both skip null properties when writing and
 * ignore JSON members with no matching property when reading.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Cytebex.Services.Platform.Common.Json;

[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
public static class Serialization
{
    public static JsonSerializerSettings TolerantJsonSerializerSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        MissingMemberHandling = MissingMemberHandling.Ignore,
        Error = (sender, errorEventArgs) =>
        {
            // Only the settings object has this handler. Marking the error handled lets
            // deserialization carry on past the failing member.
            Console.WriteLine($"Serialization Error: {errorEventArgs.CurrentObject}");
            errorEventArgs.ErrorContext.Handled = true;
        }
    };

    public static JsonSerializer TolerantJsonSerializer = new JsonSerializer
    {
        NullValueHandling = NullValueHandling.Ignore,
        MissingMemberHandling = MissingMemberHandling.Ignore,
    };
}
