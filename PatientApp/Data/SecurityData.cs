using System.Collections.Generic;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Security.Data;
using Newtonsoft.Json;

namespace PatientApp.Data
{
    /// <summary>
    /// Security data storage.
    /// </summary>
    public class SecurityData : ISecurityData
    {
        /// <summary>
        /// Keys and certificates have separate locks, so work on one dictionary never waits on the
        /// other. Only the methods below take these locks. Access through the public Keys and
        /// Certificates properties, including replacing a dictionary through its setter, takes no
        /// lock.
        /// </summary>
        readonly object keyLock = new object();
        readonly object certificateLock = new object();

        /// <summary>
        /// Gets or sets the Keys.
        /// </summary>
        /// <value>The keys by alias.</value>
        [JsonProperty(PropertyName = "keys")]
        public Dictionary<string, string> Keys { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets or sets the Certificates.
        /// </summary>
        /// <value>The certificates by alias.</value>
        [JsonProperty(PropertyName = "certificates")]
        public Dictionary<string, string> Certificates { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets the key.
        /// </summary>
        /// <returns>The key.</returns>
        /// <param name="alias">Alias.</param>
        public string GetKey(string alias)
        {
            lock (keyLock)
            {
                // A missing alias leaves key at null, so null is returned rather than an
                // exception. A null alias throws ArgumentNullException from the dictionary.
                Keys.TryGetValue(alias, out string key);
                return key;
            }
        }

        /// <summary>
        /// Adds the key.
        /// </summary>
        /// <param name="alias">Alias.</param>
        /// <param name="key">Key.</param>
        public void AddKey(string alias, string key)
        {
            lock (keyLock)
            {
                // The indexer replaces an existing alias instead of throwing as Add would, so
                // adding the same alias twice keeps the last key.
                Keys[alias] = key;
            }
        }

        /// <summary>
        /// Clears the keys.
        /// </summary>
        public void ClearKeys()
        {
            lock (keyLock)
            {
                // Clear keeps the same dictionary instance, so any reference held to Keys sees it
                // empty.
                Keys.Clear();
            }
        }

        /// <summary>
        /// Gets the certificate.
        /// </summary>
        /// <returns>The certificate.</returns>
        /// <param name="alias">Alias.</param>
        public string GetCertificate(string alias)
        {
            lock (certificateLock)
            {
                // Same rules as GetKey: an unknown alias returns null, and a null alias throws.
                Certificates.TryGetValue(alias, out string certificate);
                return certificate;
            }
        }

        /// <summary>
        /// Adds the certificate.
        /// </summary>
        /// <param name="alias">Alias.</param>
        /// <param name="certificate">Certificate.</param>
        public void AddCertificate(string alias, string certificate)
        {
            lock (certificateLock)
            {
                // Overwrites an existing alias; the last certificate added wins.
                Certificates[alias] = certificate;
            }
        }

        /// <summary>
        /// Clears the certificates.
        /// </summary>
        public void ClearCertificates()
        {
            lock (certificateLock)
            {
                Certificates.Clear();
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.SecurityData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.SecurityData"/>.</returns>
        public override string ToString()
        {
            return $"{GetType()}={this.PropertyList()}";
        }
    }
}
