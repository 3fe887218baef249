/*
 * Holds the outcome of a web call, fixed at construction: a status category, the decoded payload
 * and the HTTP code. IsSuccessful checks only the status category and ignores the HTTP code.
 * ToString prints "null" when the payload is missing.
 */
using System.Net;

namespace Cytebex.Services.Platform.Web;

public class WebResponse<T>
{
    public readonly HttpStatusCode ResponseCode;

    public readonly ResponseStatus ResponseStatus;

    public readonly T ResponseObject;

    public WebResponse(ResponseStatus responseStatus, T responseObject, HttpStatusCode responseCode)
    {
        ResponseStatus = responseStatus;
        ResponseObject = responseObject;
        ResponseCode = responseCode;
    }

    public bool IsSuccessful()
    {
        return ResponseStatus == ResponseStatus.Successful;
    }

    public override string ToString()
    {
        var s = $"WebResponse(ResponseStatus={ResponseStatus} " +
                $"ResponseCode={ResponseCode} " +
                $"ResponseObject={ResponseObject ?? (object)"null"})";
        return s;
    }
}
