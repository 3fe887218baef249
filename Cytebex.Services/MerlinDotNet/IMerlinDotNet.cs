#pragma warning disable format
namespace Cytebex.Services.MerlinDotNet
{
    using Cytebex.Services.Platform.Web;
    using Cytebex.Services.MerlinDotNet.Data;
    using Cytebex.Services.MerlinDotNet.Json;
    using System.Threading.Tasks;

    /// <summary>
    /// Enumerates the type of authorization header to be included with request.
    /// </summary>
    public enum AuthHeaderType
    {
        /// <summary>
        /// If the private authorization header should be included with request.
        /// </summary>
        Private,

        /// <summary>
        /// If the public authorization header should be included with request.
        /// </summary>
        Public,

        /// <summary>
        /// If only the base headers should be included with request.
        /// </summary>
        None
    }

    /// <summary>
    /// Provides an interface to the MerlinDotNet client.
    /// </summary>
    public interface IMerlinDotNet
    {
        /// <summary>
        /// Gets or sets the server environment data.
        /// </summary>
        IServerEnvironmentData ServerEnvironment { get; set; }

        /// <summary>
        /// Asynchronously validates a patient's device privileges so that they may download their session data.
        /// </summary>
        /// <typeparam name="T">The type of the response.</typeparam>
        /// <param name="serialNumber">The serial number of the device.</param>
        /// <param name="dateOfBirth">The date of birth in the format of "yyyy-MM-dd".</param>
        /// <param name="activationCode">The activation code for the device.</param>
        /// <param name="deviceType">The device type.</param>
        /// <param name="headerPayload">Generic params that will be added in the header payload of API Call.</param>
        /// <param name="cancellationToken">The token used to request cancellations of operation.</param>
        /// <returns>The response returned from the server.</returns>
        Task<WebResponse<T>> ValidatePatient<T>(string serialNumber, System.DateTime dateOfBirth, string activationCode, string deviceType, HeaderPayload headerPayload, System.Threading.CancellationToken cancellationToken)
            where T : ValidateResponse;

        /// <summary>
        /// Asynchronously requests the device activation code be resent per users's contact method.
        /// </summary>
        /// <typeparam name="T">The type of the response.</typeparam>
        /// <param name="contactType">The contact type, e.g. email or text.</param>
        /// <param name="userRecordId">The user record id.</param>
        /// <param name="headerPayload">Generic params that will be added in the header payload of API Call.</param>
        /// <param name="cancellationToken">The token used to request cancellations of operation.</param>
        /// <returns>The response returned from the server.</returns>
        Task<WebResponse<T>> RequestActivationCode<T>(string contactType, string userRecordId, HeaderPayload headerPayload, System.Threading.CancellationToken cancellationToken)
            where T : ValidateResponse;

        /// <summary>
        /// Asynchronously mock a patient's device privileges so that they may download their session data.
        /// </summary>
        /// <param name="pkiKey">The indicator whether to send PKI key or not.</param>
        /// <param name="isInternalError">The indicator to return a WebError with mock internal call error.</param>
        /// <returns>The response returned from the server.</returns>
        Task<WebResponse<ValidateResponse>> MockValidatePatient(bool pkiKey, bool isInternalError = false);

        /// <summary>
        /// Asynchronously mock a patient's device privileges so that they may download their session data.
        /// </summary>
        /// <param name="isInternalError">The indicator to return a WebError with mock internal call error.</param>
        /// <returns>The response returned from the server.</returns>
        Task<WebResponse<ValidateResponse>> MockRequestActivationCode(bool isInternalError = false);
    }
}
