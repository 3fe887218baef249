/*
 * Builds and validates the security material for a connection on top of the base connection
 * options. The internal constructor checks and copies the public identity record. Each public
 * constructor chains to it, stops if the setup is already marked Invalid, and then adds either a
 * relationship key or a bond credential plus private key. A failed check sets the record type to
 * Invalid and writes a trace instead of throwing, so callers must test IdentityRecordType. Each
 * accepted array is copied into a new buffer, so later edits to the caller's arrays do not reach
 * the setup.
 */
using System;


namespace DordaTec
{
    public class NGQConnectionSetup : ConnectionSetup
    {
        /// <summary>
        /// Invalid marks a setup that failed validation; the relationship and credential
        /// constructors end on the two signed kinds, and no code here assigns
        /// AssignedIdentityRecord directly.
        /// </summary>
        public enum IdRecordType : byte
        {
            Invalid =0,
            AssignedIdentityRecord=1,
            SignedIdentityRecord_Credential=2,
            SignedIdentityRecord_Relationship=3
        }
       
        /// <summary>
        /// Only one key set is filled: the relationship key on the relationship path, or the bond
        /// credential and private key on the credential path; the others stay null.
        /// </summary>
        internal byte[] m_relationshipKey;
        internal byte[] m_publicIdentityRecord;
        internal byte[] m_bondCredential;
        internal byte[] m_privateKey;
        internal IdRecordType m_identityRecordType;
       

        public byte[] RelationshipKey
        {
            get { return m_relationshipKey; }
        }

        public byte[] PublicIdentityRecord
        {
            get { return m_publicIdentityRecord; }
        }

        public byte[] BondCredential
        {
            get { return m_bondCredential; }
        }

        public byte[] PrivateKey
        {
            get { return m_privateKey; }
        }

        public IdRecordType IdentityRecordType
        {
            get { return m_identityRecordType; }
        }

        /// <summary>
        /// Passes BondCategoryType.Unknown and platform id 0 to the base, so these setups start
        /// with no bond category or platform of their own.
        /// </summary>
        internal NGQConnectionSetup(ExternalApplicationRoleType externalApplicationRole, int timeout, int reconnectTimeout, byte[] publicIdentityRecord)
            : base(timeout, reconnectTimeout, BondCategoryType.Unknown, externalApplicationRole, 0)
        {
            m_publicIdentityRecord = null;
            m_relationshipKey = null;
            m_bondCredential = null;
            m_privateKey = null;
            // A null or empty record leaves every array null and the type Invalid.
            if (publicIdentityRecord == null || publicIdentityRecord.Length == 0)
            {
                m_identityRecordType = IdRecordType.Invalid;
                BLECommProxyTrace.TraceInfo("Invalid NGQConnectionSetup IdentityRecordNULL", TraceListener.SecurityEventType.Invalid);
                return;
            }
            else if ( publicIdentityRecord[0] == 8 && publicIdentityRecord.Length == 74)
            {
                m_identityRecordType = IdRecordType.Invalid;
                BLECommProxyTrace.TraceInfo("Invalid NGQConnectionSetup IdentityRecordNotSupported", TraceListener.SecurityEventType.Invalid);
                return;
            }
            else
            {
                m_publicIdentityRecord = new byte[publicIdentityRecord.Length];
                Array.Copy(publicIdentityRecord, m_publicIdentityRecord, publicIdentityRecord.Length);
            }

            // Provisional type for a valid record; the credential constructor overwrites it after
            // its own checks.
            m_identityRecordType = IdRecordType.SignedIdentityRecord_Relationship;
        }

        public NGQConnectionSetup(ExternalApplicationRoleType externalApplicationRole, int timeout, int reconnectTimeout,byte[] publicIdentityRecord, byte[] relationshipKey)
            : this(externalApplicationRole, timeout, reconnectTimeout, publicIdentityRecord)
        {
            // Skips all key handling when the chained constructor has already rejected the record,
            // so the relationship key stays null.
            if (m_identityRecordType == IdRecordType.Invalid)
            {
                return;
            }
           

            // The key must be exactly Constants.ENCRYPTION_KEY_SIZE bytes; a shorter or longer key
            // makes the setup Invalid and is not stored.
            if (publicIdentityRecord == null || relationshipKey == null || relationshipKey.Length != Constants.ENCRYPTION_KEY_SIZE)
            {
                m_identityRecordType = IdRecordType.Invalid;
                BLECommProxyTrace.TraceInfo("Invalid NGQConnectionSetup ConnectRequest", TraceListener.SecurityEventType.Invalid);
                return;
            }
            else
            {
                m_relationshipKey = new byte[Constants.ENCRYPTION_KEY_SIZE];
                Array.Copy(relationshipKey, m_relationshipKey, Constants.ENCRYPTION_KEY_SIZE);
            }

            this.m_identityRecordType = IdRecordType.SignedIdentityRecord_Relationship;

            // Traces the role and the hex form of the identity record once both inputs are
            // accepted.
            BLECommProxyTrace.TraceInfo(String.Format("Role({0}), EIIdentityRecord({1})", externalApplicationRole, Utilities.ByteArrayToHexString(publicIdentityRecord), TraceListener.SecurityEventType.EIIdentityRecord), TraceListener.SecurityEventType.Invalid);
            
        }

        public NGQConnectionSetup(ExternalApplicationRoleType externalApplicationRole, int timeout, int reconnectTimeout,byte[] publicIdentityRecord, byte[] bondCredentials, byte[] privatekey)
            : this( externalApplicationRole, timeout, reconnectTimeout, publicIdentityRecord)
        {
            if (m_identityRecordType == IdRecordType.Invalid)
            {
                return;
            }

            // The bond credential and the private key must both be non-null and non-empty; their
            // lengths are not otherwise checked.
            if (publicIdentityRecord == null || bondCredentials == null || bondCredentials.Length == 0 || privatekey == null || privatekey.Length == 0)
            {
                m_identityRecordType = IdRecordType.Invalid;
                BLECommProxyTrace.TraceInfo("Invalid NGQConnectionSetup BondRequest", TraceListener.SecurityEventType.Invalid);
                return;
            }
            else
            {
                m_bondCredential = new byte[bondCredentials.Length];
                Array.Copy(bondCredentials, m_bondCredential, bondCredentials.Length);
                m_privateKey = new byte[privatekey.Length];
                Array.Copy(privatekey, m_privateKey, privatekey.Length);
            }
            // The only direct assignment of SignedIdentityRecord_Credential; it replaces the
            // provisional relationship type set by the chained constructor.
            this.m_identityRecordType = IdRecordType.SignedIdentityRecord_Credential;

            BLECommProxyTrace.TraceInfo(String.Format("key({0})", Utilities.ByteArrayToHexString(publicIdentityRecord)), TraceListener.SecurityEventType.EIPublicKey);

            BLECommProxyTrace.TraceInfo(String.Format("EIIdentityRecord({0})", Utilities.ByteArrayToHexString(publicIdentityRecord)), TraceListener.SecurityEventType.EIIdentityRecord);
        }

        /// <summary>
        /// Copies the source's type first, then downgrades it to Invalid when the public record is
        /// missing or both key sets are missing. It does not repeat the 74-byte check or the
        /// non-empty checks.
        /// </summary>
        public NGQConnectionSetup(NGQConnectionSetup setup)
            : base(setup)
        {
            m_publicIdentityRecord = null;
            m_relationshipKey = null;
            m_bondCredential = null;
            m_privateKey = null;
            this.m_identityRecordType = setup.IdentityRecordType;

            if (setup.PublicIdentityRecord != null)
            {
                m_publicIdentityRecord = new byte[setup.PublicIdentityRecord.Length];
                Array.Copy(setup.PublicIdentityRecord, m_publicIdentityRecord, setup.PublicIdentityRecord.Length);
            }

            else
            {
                m_identityRecordType = IdRecordType.Invalid;
                BLECommProxyTrace.TraceInfo("Invalid NGQConnectionSetup due to NULL IdentityCredential", TraceListener.SecurityEventType.Invalid);
            }

            // Bond credential and private key take precedence: when both are present, the
            // relationship key is not copied even if the source has one.
            if (setup.BondCredential != null && setup.PrivateKey != null)
            {
                m_bondCredential = new byte[setup.BondCredential.Length];
                Array.Copy(setup.BondCredential, m_bondCredential, setup.BondCredential.Length);
                m_privateKey = new byte[setup.PrivateKey.Length];
                Array.Copy(setup.PrivateKey, m_privateKey, setup.PrivateKey.Length);
            }
            else if (setup.RelationshipKey != null)
            {
                // The new buffer always has ENCRYPTION_KEY_SIZE bytes, and the source is copied
                // into it only when its length matches exactly.
                m_relationshipKey = new byte[Constants.ENCRYPTION_KEY_SIZE];
                if (setup.RelationshipKey.Length == Constants.ENCRYPTION_KEY_SIZE)
                {
                    Array.Copy(setup.RelationshipKey, m_relationshipKey, Constants.ENCRYPTION_KEY_SIZE);
                }
            }
            else
            {
                m_identityRecordType = IdRecordType.Invalid;
                BLECommProxyTrace.TraceInfo("Invalid NGQConnectionSetup due to NULL BondCredential && Relationship", TraceListener.SecurityEventType.Invalid);
            }
        }

        /// <summary>
        /// Prints the timeouts, role and record type but none of the byte arrays.
        /// </summary>
        public override string ToString()
        {
            return String.Format("[NGQConnectionSetup] " +
                "timeout(" + this.m_timeout.ToString() + ") " +
                "reconnectTimeout(" + this.ReconnectTimeout.ToString() + ") " +
                "externalAppRoleType(" + this.m_externalAppRoleType.ToString() + ") "+
                "IdentityRecordType("+this.m_identityRecordType.ToString()+") "
                );
        }
    }
}
