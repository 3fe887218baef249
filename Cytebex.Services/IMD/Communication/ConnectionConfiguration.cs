using Cytebex.Services.Platform.Common.Extensions;
using DordaTec;

namespace Cytebex.Services.IMD.Communication
{
    /// <summary>
    /// This class contains the configuration needed for a connection. It contains different
    /// configuration sets depending on if this is a normal connect or if this is part of a
    /// bonding scenario.
    /// </summary>
    public sealed class ConnectionConfiguration
    {
        /// <summary>
        /// Mirrors the proxy's own no-timeout value so callers can pass it without referencing
        /// ConnectionSetup directly.
        /// </summary>
        public static readonly int NoTimeout = ConnectionSetup.NO_TIMEOUT;

        /// <summary>
        /// Only the public identity record is required; a normal connection also needs the
        /// relationship key, while bonding needs the bond credentials and private key.
        /// </summary>
        public ConnectionConfiguration(int connnectionDuration, int reconnectTimeout, byte[] publicIdentityRecord, byte[] relationshipKey = null, byte[] bondCredentials = null, byte[] privateKey = null)
        {
            this.ConnectionDuration = connnectionDuration;
            this.ReconnectTimeout = reconnectTimeout;
            this.PublicIdentityRecord = publicIdentityRecord;
            this.RelationshipKey = relationshipKey;
            this.BondCredentials = bondCredentials;
            this.PrivateKey = privateKey;
        }

        /// <summary>
        /// This is the number of seconds the one connection will be active for.
        /// </summary>
        public int ConnectionDuration { get; }

        /// <summary>
        /// This is the number of seconds of disconnection that trigger a reconnect.
        /// </summary>
        public int ReconnectTimeout { get; }

        /// <summary>
        /// This is the public identity record of the AiP.
        /// </summary>
        public byte[] PublicIdentityRecord { get; }

        /// <summary>
        /// This is the shared relationship key that can be used for connection to the AiP.
        /// </summary>
        public byte[] RelationshipKey { get; }

        /// <summary>
        /// This is the bond credentials that are provisioned by the clinician. This contains
        /// the data needed + the clinician public key to establish a relationship key.
        /// </summary>
        public byte[] BondCredentials { get; }

        /// <summary>
        /// This is the clinician specific private key to use for bonding
        /// </summary>
        public byte[] PrivateKey { get; }

        public override string ToString()
        {
            // Only the public identity is printed in full; the key material is reduced to
            // availability flags, so this string never carries the relationship key, bond
            // credentials or private key.
            return $"ConnectionConfiguration [" +
                $"ConnectionDuration={ConnectionDuration} " +
                $"ReconnectTimeout={ReconnectTimeout} " +
                $"PublicIdentity='{PublicIdentityRecord?.Base64Encode()}' " +
                $"RelationshipKeyAvailable='{RelationshipKey?.Base64Encode() != null}' " +
                $"BondCredentialsAvailable='{BondCredentials?.Base64Encode() != null}' " +
                $"PrivateKeyAvailable='{PrivateKey?.Base64Encode() != null}']";
        }

        public bool IsValidConfiguration()
        {
            // A zero or negative duration is invalid even when the key material is complete.
            return (ConnectionDuration > 0) && (IsNormalConfiguration() || IsBondingConfiguration());
        }

        public bool IsNormalConfiguration()
        {
            return PublicIdentityRecord != null && RelationshipKey != null;
        }

        public bool IsBondingConfiguration()
        {
            // A configuration can satisfy both this and the normal check at once;
            // IsValidConfiguration accepts either.
            return PublicIdentityRecord != null && BondCredentials != null && PrivateKey != null;
        }
    }
}
