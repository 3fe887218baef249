/*
 * Event argument carrying one Message to handlers; the property remains settable after
 * construction.
 */
using System;

namespace Cytebex.Services.Platform.Azure
{

    public class MessageEventArgs : EventArgs
    {
        public Message Message { get; set; }

        public MessageEventArgs(Message message)
        {
            this.Message = message;
        }
    }

}
