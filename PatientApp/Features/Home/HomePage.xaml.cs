/*
 * Builds the home screen's navigation tiles in code and spins a progress ring, with two bindable
 * properties driving both. The constructor builds a first grid from the current
 * HasSendTransmissionButton value. Each later change to that property swaps the grid in
 * navButtonStackLayout for a new one from CreateGrid. CreateGrid puts together tiles from
 * CreateNavigationButton, which wraps an image from CreateImage and a label from CreateLabel in a
 * tappable white Frame; command, text, image source and enabled state are bound by path to the
 * page's binding context. AnimateRing starts or stops a repeating rotation on inProgressRingImage.
 */
using Cytebex.Services.Platform.Logging;
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using PatientApp.Features.Base;
using PatientApp.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

#pragma warning disable IDE0052

namespace PatientApp.Features.Home
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : BasePage
    {
        /// <summary>
        /// Animate and AbortAnimation both use this name to identify the rotation, so the stop call
        /// can find the animation that the start call began.
        /// </summary>
        private const string RingRotationHandle = "RingRotationHandle";

        /// <summary>
        /// Xamarin only runs the changed callback when the value actually changes. With a default
        /// of true, the ring starts spinning only after the value goes from false to true, not when
        /// true is set while it is already true.
        /// </summary>
        public static readonly BindableProperty AnimateRingProperty = BindableProperty.Create(
            "AnimateRing",
            typeof(bool),
            typeof(HomePage),
            true,
            BindingMode.OneWay,
            null,
            (bindable, oldValue, newValue) =>
            {
                Log.Debug(LogEnum.BindableObjectPropertyChanged, args: new object[] { "AnimateRingProperty", newValue });
                HomePage homePage = bindable as HomePage;
                if ((bool)newValue)
                {
                    // One cycle turns the ring from 0 to 360 degrees over 1200 ms, ticking every
                    // 16 ms; at 600 ms Rotation is 180. The repeat callback reads AnimateRing at
                    // the end of each cycle, so the loop keeps going while the property stays
                    // true.
                    homePage.inProgressRingImage.Animate(
                        RingRotationHandle,
                        new Animation(
                            (r) =>
                            {
                                homePage.inProgressRingImage.Rotation = r;
                            },
                            0, 360),
                        rate: 16,
                        length: 1200,
                        repeat: () => homePage.AnimateRing);
                }
                else
                {
                    // Aborting leaves the image at whatever angle it had reached, so Rotation is
                    // reset to 0 to bring the ring back upright.
                    homePage.inProgressRingImage.AbortAnimation(RingRotationHandle);
                    homePage.inProgressRingImage.Rotation = 0;
                }
            });

        /// <summary>
        /// A change here rebuilds the whole tile grid instead of editing the existing one, because
        /// the two layouts differ in row count, padding and tile orientation.
        /// </summary>
        public static readonly BindableProperty HasSendTransmissionButtonProperty = BindableProperty.Create(
            "HasSendTransmissionButton",
            typeof(bool),
            typeof(HomePage),
            true,
            BindingMode.OneWay,
            null,
            (bindable, oldValue, newValue) =>
            {
                Log.Debug(LogEnum.HasSendTransmissionButtonPropertyChanged, args: new object[] { "HasSendTransmissionButtonProperty", newValue });

                HomePage homePage = bindable as HomePage;
                bool hasSendTransmissionButton = (bool)newValue;

                // NavigationButtonGrid is null until the first grid is built, so there is nothing to
                // remove then. Later changes take the old grid out first, so the stack layout
                // never holds more than one navigation grid.
                if (homePage.NavigationButtonGrid != null)
                {
                    homePage.navButtonStackLayout.Children.Remove(homePage.NavigationButtonGrid);
                }

                // The new grid is stored before it is added, so the next change can find it and
                // remove it.
                homePage.NavigationButtonGrid = homePage.CreateGrid(hasSendTransmissionButton);
                homePage.navButtonStackLayout.Children.Add(homePage.NavigationButtonGrid);
            });

        /// <summary>
        /// Initializes a new instance of the <see cref="HomePage"/> class.
        /// </summary>
        public HomePage()
        {
            this.InitializeComponent();

            // The changed callback has not run for the default value, so the constructor builds
            // the first grid itself, with the send-transmission tile unless the value has already
            // been changed.
            if (this.NavigationButtonGrid == null)
            {
                this.NavigationButtonGrid = this.CreateGrid(this.HasSendTransmissionButton);
                this.navButtonStackLayout.Children.Add(this.NavigationButtonGrid);
            }
        }
        /// <summary>
        /// This holds the grid currently inside navButtonStackLayout and is the only way the
        /// changed callback finds what to remove. Setting it from outside without updating the
        /// layout would leave the old grid on screen.
        /// </summary>
        public Grid NavigationButtonGrid { get; set; }

        /// <summary>
        /// Called when [appearing].
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Asks for a fresh layout pass every time the page appears, so a grid added or
            // replaced while the page was hidden gets measured again.
            this.ForceLayout();
        }

        /// <summary>
        /// Gets or sets a value indicating whether [animate ring].
        /// </summary>
        /// <value>
        /// <c>true</c> if [animate ring]; otherwise, <c>false</c>.
        /// </value>
        public bool AnimateRing
        {
            get { return (bool)this.GetValue(AnimateRingProperty); }
            set { this.SetValue(AnimateRingProperty, value); }
        }

        public bool HasSendTransmissionButton
        {
            get { return (bool)this.GetValue(HasSendTransmissionButtonProperty); }
            set { this.SetValue(HasSendTransmissionButtonProperty, value); }
        }

        private Grid CreateGrid(bool hasSendTransmissionButton)
        {
            Grid navigationButtonGrid = new Grid
            {
                Margin = new Thickness(20, 15, 20, 20),
                ColumnSpacing = 20,
                RowSpacing = 20,
            };

            // With the send-transmission tile there are two columns, and each tile stacks its
            // image above its label. Without it there is one column, and each tile puts its image
            // to the left of its label.
            bool verticalLayout = hasSendTransmissionButton;

            // imageSourceIsBinding is true, so "MyHeartDeviceImageSource" is used as a binding
            // path on the context, not as an image name.
            var myDeviceButton = CreateNavigationButton(
                verticalLayout,
                buttonAutomationId: "Home_MyDeviceButton",
                imageAutomationId: "Home_MyDeviceImage",
                imageSource: "MyHeartDeviceImageSource",
                iconFontText: null,
                labelAutomationId: "Home_MyDeviceLabel",
                textBinding: "MyHeartDeviceButtonText",
                commandBinding: "MyDeviceCommand",
                imageSourceIsBinding: true);

            // The history and support images come from HomeViewModel values assigned directly,
            // because imageSourceIsBinding keeps its default of false.
            var historyButton = CreateNavigationButton(
                verticalLayout,
                buttonAutomationId: "Home_HistoryButton",
                imageAutomationId: "Home_HistoryImage",
                imageSource: HomeViewModel.HistoryImageSource,
                iconFontText: null,
                labelAutomationId: "Home_HistoryLabel",
                textBinding: "HistoryButtonText",
                commandBinding: "HistoryCommand");

            var helpAndSupportButton = CreateNavigationButton(
                verticalLayout,
                buttonAutomationId: "Home_HelpAndSupportButton",
                imageAutomationId: "Home_HelpAndSupportImage",
                imageSource: HomeViewModel.HelpSupportImageSource,
                iconFontText: null,
                labelAutomationId: "Home_HelpAndSupportLabel",
                textBinding: "SupportButtonText",
                commandBinding: "SupportCommand");

            if (hasSendTransmissionButton)
            {
                // Only this tile gets an enabled binding. ConnectNowButtonEnabled turns off the
                // frame, image and label together and also recolours the label.
                var sendTransmissionButton = CreateNavigationButton(
                    verticalLayout: true,
                    buttonAutomationId: "Home_SendTransmisionButton",
                    imageAutomationId: "Home_SendTransmisionImage",
                    imageSource: "SendTransmissionImageSource",
                    iconFontText: null,
                    labelAutomationId: "Home_SendTransmisionLabel",
                    textBinding: "SendTransmissionButtonText",
                    commandBinding: "SendTransmissionCommand",
                    imageSourceIsBinding: true,
                    isEnabledBinding: "ConnectNowButtonEnabled");

                // Grid.Children.Add takes column then row, so this gives a 2x2 layout: send and
                // device on top, history and support below.
                navigationButtonGrid.Children.Add(sendTransmissionButton, 0, 0);
                navigationButtonGrid.Children.Add(myDeviceButton, 1, 0);

                navigationButtonGrid.Children.Add(historyButton, 0, 1);
                navigationButtonGrid.Children.Add(helpAndSupportButton, 1, 1);
            }
            else
            {
                // In the single-column case the extra side padding insets the three full-width
                // rows at rows 0, 1 and 2.
                navigationButtonGrid.Padding = new Thickness(10, 0, 10, 0);
                navigationButtonGrid.Children.Add(myDeviceButton, 0, 0);
                navigationButtonGrid.Children.Add(historyButton, 0, 1);
                navigationButtonGrid.Children.Add(helpAndSupportButton, 0, 2);
            }

            return navigationButtonGrid;
        }

        /// <summary>
        /// Every tile is a Frame holding a StackLayout with an image and a label. The tap command,
        /// label text and, optionally, the image source and enabled state are bound by the path
        /// strings passed in.
        /// </summary>
        private Frame CreateNavigationButton(
            bool verticalLayout,
            string buttonAutomationId,
            string imageAutomationId,
            string imageSource,
            string iconFontText,
            string labelAutomationId,
            string textBinding,
            string commandBinding,
            bool imageSourceIsBinding = false,
            string isEnabledBinding = null)
        {
            StackLayout button = new StackLayout
            {
                Orientation = verticalLayout ? StackOrientation.Vertical : StackOrientation.Horizontal,
                HorizontalOptions = verticalLayout ? LayoutOptions.CenterAndExpand : LayoutOptions.Start,
                VerticalOptions = verticalLayout ? LayoutOptions.StartAndExpand : LayoutOptions.CenterAndExpand,
            };

            // Both branches add the image before the label, so the image sits on top in vertical
            // tiles and on the left in horizontal ones. The branches differ only in padding.
            if (verticalLayout)
            {
                button.Padding = new Thickness(5, 15, 5, 15);

                button.Children.Add(CreateImage(verticalLayout, imageAutomationId, imageSource, imageSourceIsBinding, isEnabledBinding));
                button.Children.Add(CreateLabel(verticalLayout, labelAutomationId, textBinding, isEnabledBinding));
            }
            else
            {
                button.Padding = new Thickness(20, 10, 20, 10);

                button.Children.Add(CreateImage(verticalLayout, imageAutomationId, imageSource, imageSourceIsBinding, isEnabledBinding));
                button.Children.Add(CreateLabel(verticalLayout, labelAutomationId, textBinding, isEnabledBinding));
            }

            TapGestureRecognizer gestureRecognizer = new TapGestureRecognizer();
            // The command path is resolved against the binding context the frame inherits from the
            // page, not set on the recognizer itself.
            gestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, commandBinding);

            // Zero margin and padding leave the gaps between tiles to the grid's ColumnSpacing and
            // RowSpacing. Matching white border and background draw a plain tile with no shadow.
            Frame navigationButton = new Frame
            {
                AutomationId = buttonAutomationId,
                Margin = 0,
                Padding = 0,
                HasShadow = false,
                BorderColor = Color.White,
                BackgroundColor = Color.White,
                Content = button,
            };

            navigationButton.GestureRecognizers.Add(gestureRecognizer);

            // The same enabled path is bound on the frame, the image and the label, so the whole
            // tile follows one view-model flag.
            if (isEnabledBinding != null)
            {
                navigationButton.SetBinding(VisualElement.IsEnabledProperty, isEnabledBinding);
            }

            return navigationButton;
        }

        /// <summary>
        /// Makes a fixed 50 by 50 SVG image, centred in its tile.
        /// </summary>
        private SvgCachedImage CreateImage(bool verticalLayout, string automationId, string imageSource, bool imageSourceIsBinding, string isEnabledBinding)
        {
            SvgCachedImage image = new SvgCachedImage
            {
                AutomationId = automationId,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 50,
                HeightRequest = 50,
            };

            if (imageSourceIsBinding)
            {
                // When imageSourceIsBinding is true, imageSource is a property path, and changes
                // on the context update the picture.
                image.SetBinding(CachedImage.SourceProperty, imageSource);
            }
            else
            {
                // Otherwise the string is turned into an ImageSource through Xamarin's implicit
                // conversion from string.
                image.Source = imageSource;
            }

            if (isEnabledBinding != null)
            {
                image.SetBinding(VisualElement.IsEnabledProperty, isEnabledBinding);
            }

            return image;
        }

        /// <summary>
        /// Makes a 40-point icon-font glyph. Its colour comes from textColorBinding when that is
        /// given, and from the Text_Primary resource otherwise. Its text is either the literal
        /// string or, when textIsBinding is true, a binding with that string as the path.
        /// </summary>
        private IconFontLabel CreateIconFontLabel(
            bool verticalLayout,
            string automationId,
            string text,
            string textColorBinding,
            bool textIsBinding,
            string isEnabledBinding)
        {
            IconFontLabel iconFontLabel = new IconFontLabel
            {
                AutomationId = automationId,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = 40,
            };

            iconFontLabel.Text = text;

            if (textColorBinding != null)
            {
                iconFontLabel.SetBinding(Label.TextColorProperty, textColorBinding);
            }
            else
            {
                // The lookup and cast need Text_Primary to exist in the application resources as a
                // Color; otherwise this throws.
                iconFontLabel.TextColor = (Color)Application.Current.Resources["Text_Primary"];
            }

            if (textIsBinding)
            {
                // When textIsBinding is true, this binding replaces the literal value assigned
                // just above.
                iconFontLabel.SetBinding(Label.TextProperty, text);
            }
            else
            {
                iconFontLabel.Text = text;
            }

            if (isEnabledBinding != null)
            {
                iconFontLabel.SetBinding(VisualElement.IsEnabledProperty, isEnabledBinding);
            }

            return iconFontLabel;
        }

        /// <summary>
        /// Vertical tiles centre the label text, with small side margins. Horizontal tiles
        /// left-align it and add a 10-unit left margin to separate it from the image.
        /// </summary>
        private Label CreateLabel(bool verticalLayout, string automationId, string textBinding, string isEnabledBinding)
        {
            Label label = new Label
            {
                AutomationId = automationId,
                HorizontalOptions = verticalLayout ? LayoutOptions.CenterAndExpand : LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = verticalLayout ? TextAlignment.Center : TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = verticalLayout ? new Thickness(5, 0, 5, 0) : new Thickness(10, 5, 5, 0),
                FontAttributes = FontAttributes.Bold,
                FontSize = (double)Application.Current.Resources["Text_Sm"],
            };

            label.SetBinding(Label.TextProperty, textBinding);

            if (isEnabledBinding != null)
            {
                // For tiles that can be disabled, TextColor is bound to the same bool path through
                // HomePageTextColorCoverter, so the label's colour follows the enabled state.
                // Other tiles get the fixed Text_Primary colour.
                label.SetBinding(Label.TextColorProperty, isEnabledBinding, converter: new UI.Converters.HomePageTextColorCoverter());
            }
            else
            {
                label.TextColor = (Color)Application.Current.Resources["Text_Primary"];
            }

            if (isEnabledBinding != null)
            {
                label.SetBinding(VisualElement.IsEnabledProperty, isEnabledBinding);
            }

            return label;
        }
    }
}
