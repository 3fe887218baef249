/*
 * Event argument carrying a JObject of desired properties to handlers; the constructor stores the
 * reference it receives.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Cytebex.Services.Platform.Azure
{
    public class TwinUpdateEventArgs : EventArgs
    {
        public JObject DesiredProperties { get; set; }

        public TwinUpdateEventArgs(JObject desiredProperties)
        {
            this.DesiredProperties = desiredProperties;
        }
    }
}
