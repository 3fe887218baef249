using System.Collections.Generic;

namespace Cytebex.Platform.Azure
{
    /// <summary>
    /// Represents a cloud to device C2D message to be delivered to a user.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Gets or sets the message identifier.
        /// </summary>
        /// <value>The message identifier.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the body.
        /// </summary>
        /// <value>The body.</value>
        public byte[] Body { get; set; }

        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        /// <value>The properties.</value>
        public IDictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Id is not set here and stays null until assigned. Properties is null when omitted. Body
        /// is kept as the given array reference.
        /// </summary>
        public Message(byte[] body, IDictionary<string, string> properties = null)
        {
            this.Body = body;
            this.Properties = properties;
        }
    }
}
