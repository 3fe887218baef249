/*
 * Builds two page-frame visual trees in code. Each is a grid with a 60-unit navigation bar row
 * holding two SVG logos and a content row that fills the rest. Every binding is a TemplateBinding
 * on "BindingContext.…", so the templated page's view model drives the logo tap command, the busy
 * mask and the warning banner. In the content row, a ContentPresenter, a MaskingFrame and a
 * WarningBannerView share one AbsoluteLayout, and later children draw above earlier ones. The
 * pairing variant adds a bound title between the logos. Colors and the font size are read from the
 * application Resources when each method runs, so those keys must already be present.
 */
namespace PatientApp
{
    using FFImageLoading.Svg.Forms;
    using PatientApp.Features.Shared;
    using Prism.Ioc;
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;
    using Device = Xamarin.Forms.Device;

    public partial class App : Prism.Unity.PrismApplication
    {
        /// <summary>
        /// Returns the main frame's root grid, with the bar split into two star columns and no
        /// title.
        /// </summary>
        private View CreateMainPageTemplateContent ()
        {
            var grid = new Grid
            {
                StyleId = "myGrid",
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                BackgroundColor = (Color)Resources["Navigation_Background"],
                FlowDirection = Device.FlowDirection,
            };
            // The bar row is a fixed 60 units, and the star row below gives all remaining height
            // to page content.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // A 6:4 star split gives the columns 60% and 40% of the width; on a 400-unit screen
            // that is 240 and 160.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });

            var productLogo = new SvgCachedImage
            {
                AutomationId = "NavBar_LeftLabel",
                WidthRequest = 110,
                HeightRequest = 26,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(8, 0, 8, 0),
                Source = "myMerlinPulse.svg",
            };
            Grid.SetRow(productLogo, 0);
            Grid.SetColumn(productLogo, 0);
            grid.Children.Add(productLogo);

            var companyLogo = new SvgCachedImage
            {
                AutomationId = "Home_CytebexImage",
                WidthRequest = 85,
                HeightRequest = 26,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(8, 0, 8, 0),
                Source = "cytebex_logo_white.svg",
            };
            Grid.SetRow(companyLogo, 0);
            Grid.SetColumn(companyLogo, 1);
            var logoTap = new TapGestureRecognizer();
            // TemplateBinding resolves against the templated parent, so this reads EtpCommand from
            // the page's view model rather than from the grid's own BindingContext.
            logoTap.SetBinding(TapGestureRecognizer.CommandProperty, new TemplateBinding("BindingContext.EtpCommand"));
            companyLogo.GestureRecognizers.Add(logoTap);
            grid.Children.Add(companyLogo);

            var contentLayout = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            Grid.SetRow(contentLayout, 1);
            Grid.SetColumn(contentLayout, 0);
            // Spanning both columns gives page content the full width under the bar.
            Grid.SetColumnSpan(contentLayout, 2);

            var presenter = new ContentPresenter
            {
                BackgroundColor = (Color)Resources["Page_Background"],
            };
            // With AbsoluteLayoutFlags.All every value is proportional: width and height of 1 mean
            // 100%, and an x or y of 1 with full size resolves to offset 0, so the presenter fills
            // the row.
            AbsoluteLayout.SetLayoutBounds(presenter, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(presenter, AbsoluteLayoutFlags.All);
            contentLayout.Children.Add(presenter);

            // Added after the presenter, the mask draws over the page content while IsInProgress
            // is true; no layout bounds are set for it here.
            var busyMask = new MaskingFrame();
            busyMask.SetBinding(VisualElement.IsVisibleProperty, new TemplateBinding("BindingContext.IsInProgress"));
            contentLayout.Children.Add(busyMask);

            // Added last, the banner draws above both the content and the mask.
            var warningBanner = new WarningBannerView();
            warningBanner.SetBinding(WarningBannerView.WarningBannerProperty, new TemplateBinding("BindingContext.WarningBanner"));
            contentLayout.Children.Add(warningBanner);

            grid.Children.Add(contentLayout);
            return grid;
        }

        /// <summary>Builds the shared page frame: navigation bar, page content, progress mask and warning banner.</summary>
        internal object LoadPairingPageTemplate()
        {
            // Turns the logo file names into ImageSource values for FFImageLoading, used by both
            // images below.
            var imageSourceConverter = new FFImageLoading.Forms.ImageSourceConverter();

            Grid grid = new Grid
            {
                StyleId = "myGrid",
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                BackgroundColor = (Color)this.Resources["Navigation_Background"],
                FlowDirection = Device.FlowDirection,
            };
            // Same row layout as the main frame: a fixed 60-unit bar over a content row that takes
            // the rest.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            // The two Auto columns size to the logos: 110 plus 16 margin gives 126, and 85 plus 16
            // gives 101. The star column gets the remainder for the title, e.g. 400 − 126 − 101 =
            // 173 on a 400-unit screen.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            SvgCachedImage pulseImage = new SvgCachedImage
            {
                AutomationId = "NavBar_LeftLabel",
                WidthRequest = 110,
                HeightRequest = 26,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(8, 0, 8, 0),
                Source = (ImageSource)imageSourceConverter.ConvertFromInvariantString("myMerlinPulse.svg"),
            };
            Grid.SetRow(pulseImage, 0);
            Grid.SetColumn(pulseImage, 0);
            grid.Children.Add(pulseImage);

            Label titleLabel = new Label
            {
                AutomationId = "NavBar_Title",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
            };
            Grid.SetRow(titleLabel, 0);
            Grid.SetColumn(titleLabel, 1);
            // The title shows the view model's PasscodeKey, and PassCodeVisible hides it on pages
            // that have no passcode to display.
            titleLabel.SetBinding(Label.TextProperty, new TemplateBinding("BindingContext.PasscodeKey"));
            titleLabel.SetBinding(VisualElement.IsVisibleProperty, new TemplateBinding("BindingContext.PassCodeVisible"));
            // Inverse text color and the Text_Med size come from app resources, so the title
            // matches the bar's background theme.
            titleLabel.TextColor = (Color)this.Resources["Text_Inverse"];
            titleLabel.FontSize = (double)this.Resources["Text_Med"];
            grid.Children.Add(titleLabel);

            SvgCachedImage logoImage = new SvgCachedImage
            {
                AutomationId = "Home_CytebexImage",
                WidthRequest = 85,
                HeightRequest = 26,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(8, 0, 8, 0),
                Source = (ImageSource)imageSourceConverter.ConvertFromInvariantString("cytebex_logo_white.svg"),
            };
            Grid.SetRow(logoImage, 0);
            // Column 2 is the right Auto column, so the company logo sits at the far end of the
            // bar.
            Grid.SetColumn(logoImage, 2);
            TapGestureRecognizer logoTap = new TapGestureRecognizer();
            logoTap.SetBinding(TapGestureRecognizer.CommandProperty, new TemplateBinding("BindingContext.EtpCommand"));
            logoImage.GestureRecognizers.Add(logoTap);
            grid.Children.Add(logoImage);

            AbsoluteLayout contentLayout = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            Grid.SetRow(contentLayout, 1);
            Grid.SetColumn(contentLayout, 0);
            // The span covers all three bar columns, so content uses the full width under the
            // logos and title.
            Grid.SetColumnSpan(contentLayout, 3);

            ContentPresenter contentPresenter = new ContentPresenter
            {
                BackgroundColor = (Color)this.Resources["Page_Background"],
            };
            // Same proportional full-size bounds as in the main frame, so the presenter fills the
            // content row.
            AbsoluteLayout.SetLayoutBounds(contentPresenter, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(contentPresenter, AbsoluteLayoutFlags.All);
            contentLayout.Children.Add(contentPresenter);

            // As in the main frame, the mask is added after the presenter so it covers the page
            // while IsInProgress is true.
            MaskingFrame maskingFrame = new MaskingFrame();
            maskingFrame.SetBinding(VisualElement.IsVisibleProperty, new TemplateBinding("BindingContext.IsInProgress"));
            contentLayout.Children.Add(maskingFrame);

            // Added last, the banner stays above the mask.
            WarningBannerView warningBannerView = new WarningBannerView();
            warningBannerView.SetBinding(WarningBannerView.WarningBannerProperty, new TemplateBinding("BindingContext.WarningBanner"));
            contentLayout.Children.Add(warningBannerView);

            grid.Children.Add(contentLayout);
            return grid;
        }
    }
}
