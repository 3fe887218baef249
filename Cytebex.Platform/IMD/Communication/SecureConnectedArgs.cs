/*
 * Bundles a relationship key with signed identity record bytes, both set once by the constructor.
 */
namespace Cytebex.Platform.IMD.Communication
{
    public class SecureConnectedArgs
    {
        public SecureConnectedArgs(string relationshipKey, byte[] signedImdIdentityRecord)
        {
            RelationshipKey = relationshipKey;
            // The array reference is stored uncopied.
            SignedImdIdentityRecord = signedImdIdentityRecord;
        }

        public string RelationshipKey { get; }
        public byte[] SignedImdIdentityRecord { get; }
    }
}
