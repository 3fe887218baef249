using System;
using System.Net.Http;

namespace Cytebex.Services.Platform.Common.Extensions;

/// <summary>
/// Carries a timeout on the request itself, for the TimeoutHandler of Web to apply to that one
/// request.
/// </summary>
public static class HttpRequestMessageExtensions
{
    private static readonly HttpRequestOptionsKey<TimeSpan?> TimeoutKey = new HttpRequestOptionsKey<TimeSpan?>("RequestTimeout");

    public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout)
    {
        request.Options.Set(TimeoutKey, timeout);
    }

    /// <summary>
    /// Null when no timeout was set, so the handler's default applies.
    /// </summary>
    public static TimeSpan? GetTimeout(this HttpRequestMessage request)
    {
        return request.Options.TryGetValue(TimeoutKey, out var timeout) ? timeout : null;
    }
}
