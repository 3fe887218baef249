/*
 * Pairs a MessageStatus with a free-text description; both are set by the constructor and stay
 * settable.
 */
namespace Cytebex.Services.Platform.Azure
{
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
