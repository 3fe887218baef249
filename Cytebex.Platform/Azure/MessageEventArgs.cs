/*
 * Carries a message type string and its Json.NET token payload to event handlers; both stay
 * settable after construction and neither is checked for null.
 */
namespace Cytebex.Platform.Azure {

    /// <summary>
    /// Message event arguments.
    /// </summary>
    public class MessageEventArgs : System.EventArgs
    {
        public string Type { get; set; }
        public Newtonsoft.Json.Linq.JToken IotMessageJObject { get; set; }

        public MessageEventArgs (string type, Newtonsoft.Json.Linq.JToken iotMessageJObject)
        {
            this.Type = type;
            this.IotMessageJObject = iotMessageJObject;
        }
    }
}
