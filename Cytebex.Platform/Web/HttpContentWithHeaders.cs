/*
 * Pairs an HTTP response's headers with its content so both travel together as one read-only
 * value.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace Cytebex.Platform.Web
{
    public class HttpContentWithHeaders
    {
        public HttpContentWithHeaders(HttpResponseHeaders headers, HttpContent content)
        {
            Headers = headers;
            Content = content;
        }

        public HttpContent Content { get; }

        public HttpResponseHeaders Headers { get; }
    }
}
