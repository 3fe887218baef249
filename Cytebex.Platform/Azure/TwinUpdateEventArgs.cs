using System;

namespace Cytebex.Platform.Azure
{
    /// <summary>
    /// Class TwinUpdateEventArg.
    /// </summary>
    public class TwinUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the desired properties.
        /// </summary>
        /// <value>The desired properties.</value>
        public Newtonsoft.Json.Linq.JObject DesiredProperties { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TwinUpdateEventArgs"/> class.
        /// </summary>
        /// <param name="desiredProperties">Desired properties.</param>
        public TwinUpdateEventArgs(Newtonsoft.Json.Linq.JObject desiredProperties)
        {
            // The JObject is kept by reference, so every handler sharing these arguments sees
            // changes that any other handler makes to it.
            this.DesiredProperties = desiredProperties;
        }
    }
}
