/*
 * Holds a message's raw body bytes and optional string properties; the constructor leaves Id
 * unset, and Properties stays null when omitted.
 */
using System.Collections.Generic;

namespace Cytebex.Services.Platform.Azure
{
    public class Message
    {
        public string Id { get; set; }
        public byte[] Body { get; set; }
        public IDictionary<string, string> Properties { get; set; }

        public Message(byte[] body, IDictionary<string, string> properties = null)
        {
            Body = body;
            Properties = properties;
        }
    }
}
