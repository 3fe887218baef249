/*
 * Base content page for the app. On creation it logs, hides the navigation bar, blanks the back
 * title, reports the creation to the cloud service, and on iOS sets a resource background and
 * safe-area use. Each appearance reports a page view and forwards the event to a BaseViewModel
 * binding context. On first appearance it also walks the content tree and attaches a
 * ButtonTrackingBehavior to each button. Disappearing is forwarded the same way, and on iOS layout
 * strips any bottom padding before children are laid out.
 */
using System;
using PatientApp.Cloud;
using PatientApp.Data;
using PatientApp.UI.Behaviors;
using PatientApp.Utilities;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Xamarin.Forms;
using static Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;

namespace PatientApp.Features.Base
{
    public class BasePage : ContentPage
    {
        private readonly ICloud cloud;

        /// <summary>
        /// Set after the first OnAppearing, so the behavior walk runs once per page instance;
        /// buttons added to the content later are not reached by it.
        /// </summary>
        private bool Initialized;

        public BasePage()
        {
            Log.Debug(LogEnum.UI, this.GetType().Name);
            NavigationPage.SetBackButtonTitle(this, " ");
            NavigationPage.SetHasNavigationBar(this, false);
            // Resolved once here and reused by OnAppearing for page-view tracking.
            cloud = ServiceUtil.Get<ICloud>();
            cloud.TrackPageCreation(this.GetType().Name, System.Threading.Thread.CurrentThread.Name, System.Threading.Thread.CurrentThread.ManagedThreadId);

            if (Device.RuntimePlatform == Device.iOS)
            {
                // Requires a Navigation_Background entry in the application resources, and the
                // cast assumes it is a Color.
                BackgroundColor = (Color)Application.Current.Resources["Navigation_Background"];
                On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
            }

            FlowDirection = Device.FlowDirection;
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            if (Device.RuntimePlatform == Device.iOS) 
            {
                // Assigning Padding can trigger another layout pass; this check makes that pass
                // leave Padding alone.
                if (Padding.Bottom != 0) //Remove padding from bottom of the view so buttons will stick to lower edge of screen
                {
                    Thickness thick = Padding;
                    thick.Bottom = 0;
                    Padding = thick;
                }
            }

            base.LayoutChildren(x, y, width, height);
        }

        protected override void OnAppearing()
        {
            Log.Debug(LogEnum.UI, this.GetType().Name);
            base.OnAppearing();
            if (!Initialized)
            {
                AddBehaviors(Content);
                Initialized = true;
            }

            cloud.TrackPageView(this.GetType().Name, System.Threading.Thread.CurrentThread.Name, System.Threading.Thread.CurrentThread.ManagedThreadId);
            (BindingContext as BaseViewModel)?.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            Log.Debug(LogEnum.UI, this.GetType().Name);
            base.OnDisappearing();
            (BindingContext as BaseViewModel)?.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // Unlike BaseNavigationPage, this reads the NavigationPage attached HasBackButton
            // value rather than a bindable property on the page.
            return NavigationPage.GetHasBackButton(this) ? base.OnBackButtonPressed() : true;
        }

        protected void AddBehaviors(Element element)
        {
            // Only buttons and elements implementing ILayoutController are handled; any other
            // element and everything beneath it is skipped.
            switch (element)
            {
                case Button button:
                    // Prevents a second tracker when AddBehaviors is run again over the same tree.
                    if (!HasButtonTrackingBehavior(button))
                    {
                        button.Behaviors.Add(new ButtonTrackingBehavior());
                    }
                    break;
                case ILayoutController layoutController:
                    foreach (var visualElement in layoutController.Children)
                    {
                        AddBehaviors(visualElement);
                    }
                    break;
            }
        }

        protected bool HasButtonTrackingBehavior(Button button)
        {
            foreach (var behavior in button.Behaviors)
            {
                if (behavior is ButtonTrackingBehavior)
                {
                    return true;
                }
            }
            return false;
        }

        protected void EtpTapped(object sender, EventArgs args)
        {
        }

        static bool CheckIfiPhoneXOrAbove()
        {
            var phoneModel = Repository.Get<IPhoneDAO>().CurrentPhoneData.Model; //e.g. iPhone10,4
            // Example: model iPhone10,4 becomes 10.4; the fixed en-US culture keeps the dot as the
            // decimal separator whatever the device locale.
            float majorModelNum = float.Parse(phoneModel!.Replace("iPhone", "").Replace(",", "."), new System.Globalization.CultureInfo("en-US"));
            // Models 10.3 and 10.6 pass, as does any major number of 11 or more; 10.4 fails.
            return majorModelNum == 10.3f || majorModelNum == 10.6f || majorModelNum >= 11.0f;
        }
    }
}
