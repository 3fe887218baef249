/*
 * Holds one process-wide IAzure, built on first use, whose IoT hub, Insights and notification hub
 * clients are created together when that instance is constructed.
 */
using System;

namespace Cytebex.Services.Platform.Azure
{

    public class Azure : IAzure
    {
        /// <summary>
        /// PublicationOnly lets racing threads each build an Azure, but only one instance is kept
        /// and returned to all of them.
        /// </summary>
        private static Lazy<IAzure> instance = new Lazy<IAzure>(() => new Azure(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        #region Interface

        public static IAzure SharedInstance
        {
            get { return instance.Value; }
        }

        public IIoTHub IoTHub { get; } = new IoTHub();

        public IInsights Insights { get; } = new Insights();

        public INotificationHub NotificationHub { get; } = new NotificationHub();
        #endregion

    }
}
