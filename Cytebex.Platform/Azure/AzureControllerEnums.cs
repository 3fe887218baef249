/*
 * Status values for the Azure connection, for message sends and for reprovisioning;
 * ConnectionStatus sets Disconnected to 0, so a default value reads as disconnected.
 */
namespace Cytebex.Platform.Azure
{
    public enum ConnectionStatus
    {
        Disconnected = 0,
        Connected,
        Disconnected_Retrying,
        ReprovisioningNeeded,
        Connecting
    }

    public enum MessageStatus
    {
        Success,
        Failure,
        Timeout,
        Error
    }

    public enum ReprovisioningStatus
    {
        NotApplicable,
        Start,
        AzureDataCompleted,
        ReprovisioningCompleted,
    }
}
