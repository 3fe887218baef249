/*
 * Pairs a message outcome status with a free-text description; None is the first enum member, so
 * an unset status reads as None.
 */
namespace Cytebex.Platform.Azure
{
    public enum MessageStatus
    {
        None,
        Completed,
        Abandoned,
        Rejected
    }

    public class IoTHubResult
    {
        public MessageStatus Status { get; set; }
        public string Description { get; set; }

        public IoTHubResult(MessageStatus status, string description)
        {
            this.Status = status;
            this.Description = description;
        }
    }

}
