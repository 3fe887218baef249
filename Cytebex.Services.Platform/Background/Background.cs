/*
 * Provides a lazily created shared IBackground whose task method returns at once and runs the
 * action on the thread pool.
 */
using System;
using Cytebex.Services.Platform.Common.Extensions;

namespace Cytebex.Services.Platform.Background
{
    public class Background : IBackground
    {
        private static Lazy<IBackground> instance = new Lazy<IBackground>(() => new Background(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        #region Interface

        /// <summary>
        /// A shared instance.
        /// </summary>
        public static IBackground SharedInstance
        {
            get { return instance.Value; }
        }

        #endregion

        /// <summary>
        /// The action's start and finish are logged, and its exception is passed to TaskUtil's
        /// exception-logging continuation.
        /// </summary>
        public void PerformBackgroundSafeTask(Action action)
        {
            TaskUtil.FireAndForget(action);
        }
    }

}
