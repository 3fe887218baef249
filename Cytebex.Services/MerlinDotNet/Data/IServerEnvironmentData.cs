namespace Cytebex.Services.MerlinDotNet.Data
{
    /// <summary>
    /// The server environment data which is needed by other services to reach the server.
    /// </summary>
    public interface IServerEnvironmentData
    {
        /// <summary>
        /// Gets or sets the server environment name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the server URL.
        /// </summary>
        string Url { get; set; }

        /// <summary>
        /// Gets or sets the public token.
        /// </summary>
        string PublicToken { get; set; }

        /// <summary>
        /// Gets or sets the refresh API URL.
        /// </summary>
        string RefreshApiUrl { get; set; }

        /// <summary>
        /// Gets or sets the refresh API authorization token.
        /// </summary>
        string RefreshApiAuthToken { get; set; }

        /// <summary>
        /// Gets or sets the secure URL.
        /// </summary>
        string SecureUrl { get; set; }

        /// <summary>
        /// Gets or sets the validate setting.
        /// </summary>
        string Validate { get; set; }

        /// <summary>
        /// Gets or sets the activation code setting.
        /// </summary>
        string ActivationCode { get; set; }

        /// <summary>
        /// Gets or sets the public authorization key.
        /// </summary>
        string PublicAuthKey { get; set; }
    }
}
