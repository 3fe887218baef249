/*
 * Plays a repeating pulse on a circle behind the device image while pairing is under way. Tapping
 * pair, or coming back to the page with the pair button hidden, starts a background loop that asks
 * the main thread for one pulse at a time and waits for each to finish. Every start bumps
 * animationGeneration and the loop keeps its own copy, so a newer start or leaving the page ends
 * an older loop after its current pulse.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Services.Platform.Common.Extensions;
using ImageCircle.Forms.Plugin.Abstractions;
using PatientApp.Features.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PatientApp.Features.Setup.PairDevice
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PairDevicePage : BasePage
    {
        /// <summary>
        /// Made on the first start and reused afterwards, so later starts only begin a new loop.
        /// </summary>
        private CircleImage animatedCircleImage;

        /// <summary>
        /// A loop keeps running only while this still equals the value it captured, so any change
        /// stops it.
        /// </summary>
        private int animationGeneration;

        public PairDevicePage()
        {
            InitializeComponent();
        }
        
        public void PairNowTapped(object sender, EventArgs args)
        {
            StartBLEAnimation();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the hardware back button does not
            // leave this page.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A pairing still in progress animates again when the page comes back.
            if (animatedCircleImage != null && !PairNowButton.IsVisible)
            {
                StartBLEAnimation();
            }
        }

        protected override void OnDisappearing()
        {
            // Example: a start sets 1 and leaving sets 2, so the running loop sees 1 != 2 and
            // stops; coming back starts again with 3.
            animationGeneration++;
            base.OnDisappearing();
        }

        private void StartBLEAnimation()
        {
            if (animatedCircleImage == null)
            {
                animatedCircleImage = new CircleImage
                                      {
                                          FillColor = Color.DeepSkyBlue,
                                          HeightRequest = 80,
                                          WidthRequest = 80,
                                          Opacity = 0.8,
                                          Margin = 0,
                                          BorderColor = Color.SkyBlue,
                                          BorderThickness = 1,
                                          HorizontalOptions = LayoutOptions.Center,
                                          VerticalOptions = LayoutOptions.Center,
                                          Aspect = Aspect.AspectFit
                                      };
                
                // Added as the container's first child, ahead of whatever it already holds.
                bleImageContainer.Children.Insert(0, animatedCircleImage);
            }
            

            var generation = ++animationGeneration;

            Action animate = () =>
                             {
                                 var animating = true;
                                 while (animating)
                                 {
                                     var animationFinished = new TaskCompletionSource<bool>();
                                     Device.BeginInvokeOnMainThread(
                                                                    async () =>
                                                                    {
                                                                        // Both animations run together over 2500 ms, so one
                                                                        // pulse grows the circle to double size while it
                                                                        // fades out.
                                                                        await Task.WhenAll(animatedCircleImage.ScaleTo(2, 2500, Easing.CubicOut),
                                                                                           animatedCircleImage.FadeTo(0.0, 2500, Easing.CubicOut));
                                                                        // Puts back the starting size and opacity so the
                                                                        // next pulse begins from the same look.
                                                                        animatedCircleImage.Scale = 1;
                                                                        animatedCircleImage.Opacity = 0.8;
                                                                        // True when the button is hidden, which keeps the
                                                                        // loop running; showing the button again or leaving
                                                                        // the page ends it after the current pulse.
                                                                        animationFinished.SetResult(!PairNowButton.IsVisible && generation == animationGeneration);
                                                                    });

                                     Thread.Sleep(100);
                                     // Result blocks this thread until the main thread finishes
                                     // the pulse, so the loop must not itself run on the main
                                     // thread.
                                     animating = animationFinished.Task.Result;
                                 }
                             };

            // Handed to TaskUtil.FireAndForget, and nothing here waits for it.
            TaskUtil.FireAndForget(animate);
        }
    }
}
