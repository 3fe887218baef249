using Xamarin.Forms;
using PatientApp.UI.Controls;

namespace PatientApp {
    public partial class App : Prism.Unity.PrismApplication {

        /// <summary>
        /// Builds the page template as a grid: row 0 is the navigation bar and row 1 holds the page
        /// content. Every resource key read here must exist in the app resources, or the lookup
        /// throws when the template is built.
        /// </summary>
        private object LoadNavigationTemplate() {
            var __DataTemplateRoot1 = new Grid() {RowSpacing = 0, ColumnSpacing = 0};
            (__DataTemplateRoot1 as Grid).BackgroundColor = (Color)Resources["Navigation_Background"];
            (__DataTemplateRoot1 as Grid).FlowDirection = Device.FlowDirection;
            // The bar row is fixed at 60, matching the 60 HeightRequest of both corner boxes, so
            // the boxes fill the bar's full height.
            var __RowDefinition_1 = new RowDefinition() {Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("60")};
            (__DataTemplateRoot1 as Grid).RowDefinitions.Add(__RowDefinition_1);
            var __RowDefinition_2 = new RowDefinition() {Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*")};
            (__DataTemplateRoot1 as Grid).RowDefinitions.Add(__RowDefinition_2);
            // Both side columns are Auto and the middle is star-sized. The title stays visually
            // centred only while columns 0 and 2 end up the same width, which the 25-wide spacer
            // and the 25-wide corner box provide.
            var __ColumnDefinition_1 = new ColumnDefinition() {Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto")};
            (__DataTemplateRoot1 as Grid).ColumnDefinitions.Add(__ColumnDefinition_1);
            var __ColumnDefinition_2 = new ColumnDefinition() {Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*")};
            (__DataTemplateRoot1 as Grid).ColumnDefinitions.Add(__ColumnDefinition_2);
            var __ColumnDefinition_3 = new ColumnDefinition() {Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto")};
            (__DataTemplateRoot1 as Grid).ColumnDefinitions.Add(__ColumnDefinition_3);

            // Shares cell (0,0) with the back-button stack, and the two visibility bindings are
            // opposites. Only one of them is meant to size column 0 at a time.
            var __BoxView_1 = new BoxView() {AutomationId = "BoxView1", WidthRequest = 25, HeightRequest = 60, HorizontalOptions = LayoutOptions.StartAndExpand, VerticalOptions = LayoutOptions.Center};
            __BoxView_1.BackgroundColor = (Color)Resources["Navigation_Background"];
            // The spacer is painted in the bar colour, so it only reserves width and shows
            // nothing.
            var __TemplateBinding_1 = new TemplateBinding("!HasBackButton");
            __BoxView_1.SetBinding(VisualElement.IsVisibleProperty, __TemplateBinding_1);
            (__DataTemplateRoot1 as Grid).Children.Add(__BoxView_1, 0, 0);

            var __StackLayout_1 = new StackLayout() {Orientation = StackOrientation.Horizontal, Padding = new Thickness(0), Margin = new Thickness(0), Spacing = 0};
            var __TemplateBinding_2 = new TemplateBinding("HasBackButton");
            __StackLayout_1.SetBinding(VisualElement.IsVisibleProperty, __TemplateBinding_2);
            var __IconFontLabel_1 = new IconFontLabel() {AutomationId = "Transmitting_ResultImageLabel", HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center};
            __IconFontLabel_1.FontSize = (double)Resources["Text_Xsm"];
            __IconFontLabel_1.Margin = new Thickness(10, 0, 10, 0);
            __IconFontLabel_1.Text = "\ue90a";
            __IconFontLabel_1.TextColor = (Color)Resources["Text_Inverse"];
            // The arrow's rotation comes from the current flow direction through a converter, so
            // it points the right way in right-to-left layouts. The source is the value read when
            // the template is built, not a live binding.
            var __BindingExtension_1 = new Binding(".", converter: (IValueConverter)Resources["flowDirectionRotationConverter"], source: Device.FlowDirection);
            __IconFontLabel_1.SetBinding(VisualElement.RotationProperty, __BindingExtension_1);
            (__StackLayout_1 as Layout<View>).Children.Add(__IconFontLabel_1);
            var __Label_1 = new Label() {AutomationId = "NavBar_BackButton", HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0)};
            var __TemplateBinding_3 = new TemplateBinding("BackButtonText");
            __Label_1.SetBinding(Label.TextProperty, __TemplateBinding_3);
            __Label_1.TextColor = (Color)Resources["Text_Inverse"];
            __Label_1.FontSize = (double)Resources["Text_Sm"];
            // Resolves against the templated page's BindingContext, so the page's view model
            // supplies BackCommand. Only the label text is tappable, not the arrow.
            var __TemplateBinding_4 = new TemplateBinding("BindingContext.BackCommand");
            var __TapGestureRecognizer_1 = new TapGestureRecognizer();
            __TapGestureRecognizer_1.SetBinding(TapGestureRecognizer.CommandProperty, __TemplateBinding_4);
            (__Label_1 as View).GestureRecognizers.Add(__TapGestureRecognizer_1);
            (__StackLayout_1 as Layout<View>).Children.Add(__Label_1);
            (__DataTemplateRoot1 as Grid).Children.Add(__StackLayout_1, 0, 0);

            var __Label_2 = new Label() {AutomationId = "NavBar_Title", HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(10, 0, 10, 0), FontAttributes = FontAttributes.Bold};
            var __TemplateBinding_5 = new TemplateBinding("PageTitleText");
            __Label_2.SetBinding(Label.TextProperty, __TemplateBinding_5);
            __Label_2.TextColor = (Color)Resources["Text_Inverse"];
            __Label_2.FontSize = (double)Resources["Text_Med"];
            (__DataTemplateRoot1 as Grid).Children.Add(__Label_2, 1, 0);

            // Painted in the bar colour, so it looks like blank bar but still receives taps for
            // EtpCommand from the page's view model.
            var __BoxView_2 = new BoxView() {AutomationId = "Home_CytebexImage", WidthRequest = 25, HeightRequest = 60, HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.Center};
            __BoxView_2.BackgroundColor = (Color)Resources["Navigation_Background"];
            var __TemplateBinding_6 = new TemplateBinding("BindingContext.EtpCommand");
            var __TapGestureRecognizer_2 = new TapGestureRecognizer();
            __TapGestureRecognizer_2.SetBinding(TapGestureRecognizer.CommandProperty, __TemplateBinding_6);
            (__BoxView_2 as View).GestureRecognizers.Add(__TapGestureRecognizer_2);
            (__DataTemplateRoot1 as Grid).Children.Add(__BoxView_2, 2, 0);

            // Spans all three columns of row 1, so the page content uses the full width below the
            // bar.
            var __ContentPresenter_1 = new ContentPresenter() {HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand};
            (__ContentPresenter_1 as ContentPresenter).BackgroundColor = (Color)Resources["Page_Background"];
            (__DataTemplateRoot1 as Grid).Children.Add(__ContentPresenter_1, 0, 3, 1, 2);
            return __DataTemplateRoot1;
        }
    }
}
