/*
 * Short keys for telemetry context properties. SyncTelemetryChannel checks the batched and
 * explicit keys to decide whether an item is buffered or sent at once, and strips those keys
 * before buffering.
 */
namespace Cytebex.Services.Platform.Azure
{
    public static class AzureConstants
    {
        public const string BatchedTransmissionPropertyName = "b";
        public const string TimestampPropertyName = "d";
        public const string ExplicitTransmissionPropertyName = "e";
        public const string AzureIdPropertyName = "i";
        public const string ThreadNamePropertyName = "n";
        public const string AppVersionPropertyName = "v";
        public const string ThreadIdPropertyName = "x";
        public const string LogEnumPropertyName = "m";
        public const string DynamicArgumentsPropertyName = "p";
    }
}
