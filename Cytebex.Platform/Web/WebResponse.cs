/*
 * Immutable result of a web call, holding its status, a response object of type T and the HTTP
 * status code, with a success check and a readable ToString.
 */
using System.Net;

namespace Cytebex.Platform.Web
{
    public class WebResponse<T>
    {
        public readonly ResponseStatus ResponseStatus;

        public readonly T ResponseObject;

        public readonly HttpStatusCode ResponseCode;

        public WebResponse(ResponseStatus responseStatus, T responseObject, HttpStatusCode responseCode)
        {
            ResponseStatus = responseStatus;
            ResponseObject = responseObject;
            ResponseCode = responseCode;
        }

        /// <summary>
        /// Success depends only on ResponseStatus, not on ResponseCode.
        /// </summary>
        public bool IsSuccessful()
        {
            return ResponseStatus == ResponseStatus.Successful;
        }

        public override string ToString()
        {
            // A null ResponseObject prints as "null", giving for example
            // "WebResponse(ResponseStatus=Successful ResponseCode=OK ResponseObject=null)".
            string responseObjStr = (ResponseObject == null) ? "null" : ResponseObject.ToString();
            return $"{nameof(WebResponse<T>)}({nameof(ResponseStatus)}={ResponseStatus} {nameof(ResponseCode)}={ResponseCode} {nameof(ResponseObject)}={responseObjStr})";
        }
    }
}
