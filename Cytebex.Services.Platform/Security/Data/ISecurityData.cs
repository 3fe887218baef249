/*
 * Defines a persisted data access object whose data stores keys and certificates by alias string,
 * with add, lookup and clear-all operations for each kind.
 */
using Cytebex.Services.Platform.Data;

namespace Cytebex.Services.Platform.Security.Data;

public interface ISecurityDAO : IPersistantDAO
{
    ISecurityData SecurityData { get; }
}

public interface ISecurityData
{
    string GetKey(string alias);
    void AddKey(string alias, string key);
    void ClearKeys();

    string GetCertificate(string alias);
    void AddCertificate(string alias, string certificate);
    void ClearCertificates();
}
