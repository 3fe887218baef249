/*
 * App-wide string constants: a resource key for the primary colour and alias names for stored keys
 * and records.
 */
namespace PatientApp
{
    internal static class ApplicationResources
    {
        /// <summary>
        /// Internal, so only this assembly can refer to the colour key.
        /// </summary>
        internal const string ColorPrimary = "Primary";
    }

    public static class PatientAppConstants
    {
        /// <summary>
        /// Each alias value equals its constant name, so the same text appears in code and wherever
        /// the alias is used as a name.
        /// </summary>
        public const string AliasAesInternal = "AliasAesInternal";
        public const string AliasAesExternal = "AliasAesExternal";
        public const string AliasAppEcKeyPair = "AliasAppEcKeyPair";
        public const string AliasMerlinDotNetSetupPublicKey = "AliasMerlinDotNetSetupPublicKey";
        public const string AliasMerlinDotNetAuthPublicKey = "AliasMerlinDotNetAuthPublicKey";
        public const string AliasPatientAppIdentityRecord = "AliasPatientAppIdentityRecord";
    }
}
