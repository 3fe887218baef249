/*
 * Provides one shared Azure object, built lazily on first use, whose IoT hub and notification hub
 * clients are created together with it.
 */
using System;
using System.Threading;

namespace Cytebex.Platform.Azure
{
    public class Azure : IAzure
    {
        /// <summary>
        /// With PublicationOnly, racing threads may each build an Azure, but every caller gets the
        /// first one stored.
        /// </summary>
        private static readonly Lazy<IAzure> instance = new Lazy<IAzure>(() => { return new Azure(); }, LazyThreadSafetyMode.PublicationOnly);
        public static IAzure SharedInstance { get { return instance.Value; } }

        public IIoTHub IoTHub { get; } = new IoTHub();

        public INotificationHub NotificationHub { get; } = new NotificationHub();
    }
}
