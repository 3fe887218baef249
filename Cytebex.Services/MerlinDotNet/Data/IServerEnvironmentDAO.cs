namespace Cytebex.Services.MerlinDotNet.Data
{
    using Cytebex.Services.Platform.Data;

    /// <summary>
    /// The server environment data object interface which provides an abstraction for handling persistant storage of the server environment data.
    /// </summary>
    public interface IServerEnvironmentDAO : IPersistantDAO
    {
        /// <summary>
        /// Gets the server environment data.
        /// </summary>
        IServerEnvironmentData ServerEnvironmentData { get; }
    }
}
