/*
 * Stores key strings and certificate strings by alias in two separate sets, each with its own add,
 * lookup and clear-all operation.
 */
namespace Cytebex.Platform.Security.Data
{
    public interface ISecurityData
    {
        string GetKey(string alias);
        void AddKey(string alias, string key);
        void ClearKeys();
        string GetCertificate(string alias);
        void AddCertificate(string alias, string certificate);
        void ClearCertificates();
    }
}
