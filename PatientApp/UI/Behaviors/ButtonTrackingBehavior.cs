using System;
using System.Threading;
using Cytebex.Services.Platform.Common.ServiceLocator;
using PatientApp.Cloud;
using Xamarin.Forms;

namespace PatientApp.UI.Behaviors
{
    /// <summary>
    /// Tracks every tap of the button it is added to as a button event of the cloud insights,
    /// named by the button's AutomationId, with the page it sits on as the source.
    /// </summary>
    public class ButtonTrackingBehavior : Behavior<Button>
    {
        protected override void OnAttachedTo(Button button)
        {
            base.OnAttachedTo(button);
            button.Clicked += OnClicked;
        }

        protected override void OnDetachingFrom(Button button)
        {
            button.Clicked -= OnClicked;
            base.OnDetachingFrom(button);
        }

        private void OnClicked(object sender, EventArgs args)
        {
            Element page = (Element)sender;
            while (page != null && !(page is Page))
            {
                page = page.Parent;
            }

            ServiceUtil.Get<ICloud>().TrackEvent(((Button)sender).AutomationId, page?.GetType().Name, Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId, null);
        }
    }
}
