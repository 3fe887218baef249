/*
 * Builds in code a control template that adds a navigation bar above the page content. The bar
 * sits in a 60-unit top row, with a back area on the left, a bold title in the middle and a
 * tappable box on the right. Labels, visibility and tap commands come from template bindings, so
 * they resolve against the control that uses the template. The page content goes into a content
 * presenter that fills the second row.
 */
using Xamarin.Forms;
using PatientApp.UI.Controls;

namespace PatientApp {
    public partial class App : Prism.Unity.PrismApplication {

        /// <summary>
        /// Colors and font sizes are read from the application resource dictionary, so each key
        /// must already be present when this runs; a missing key throws, and a value of another
        /// type fails the cast.
        /// </summary>
        private object LoadNavigationTemplate() {
            var navigationGrid = new Grid() {RowSpacing = 0, ColumnSpacing = 0};
            navigationGrid.BackgroundColor = (Color)Resources["Navigation_Background"];
            navigationGrid.FlowDirection = Device.FlowDirection;
            // The fixed 60-unit row holds the bar, and the star row gives all the remaining height
            // to the page content.
            navigationGrid.RowDefinitions.Add(new RowDefinition() {Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("60")});
            navigationGrid.RowDefinitions.Add(new RowDefinition() {Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*")});
            // Both side columns size to their content, and the middle star column takes the width
            // left between them, so the title stays between the side items.
            navigationGrid.ColumnDefinitions.Add(new ColumnDefinition() {Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto")});
            navigationGrid.ColumnDefinitions.Add(new ColumnDefinition() {Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*")});
            navigationGrid.ColumnDefinitions.Add(new ColumnDefinition() {Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto")});

            var backSpacer = new BoxView() {AutomationId = "BoxView1", WidthRequest = 25, HeightRequest = 60, HorizontalOptions = LayoutOptions.StartAndExpand, VerticalOptions = LayoutOptions.Center};
            backSpacer.BackgroundColor = (Color)Resources["Navigation_Background"];
            backSpacer.SetBinding(VisualElement.IsVisibleProperty, new TemplateBinding("!HasBackButton"));
            // The spacer and the back stack share column 0 of row 0, and each has its visibility
            // bound to a back-button property.
            navigationGrid.Children.Add(backSpacer, 0, 0);

            var backStack = new StackLayout() {Orientation = StackOrientation.Horizontal, Padding = new Thickness(0), Margin = new Thickness(0), Spacing = 0};
            // The back arrow and its text show only when the templated control's HasBackButton is
            // true.
            backStack.SetBinding(VisualElement.IsVisibleProperty, new TemplateBinding("HasBackButton"));
            var backArrow = new IconFontLabel() {AutomationId = "Transmitting_ResultImageLabel", HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center};
            backArrow.FontSize = (double)Resources["Text_Xsm"];
            backArrow.Margin = new Thickness(10, 0, 10, 0);
            backArrow.Text = "\ue90a";
            backArrow.TextColor = (Color)Resources["Text_Inverse"];
            // The binding source is the device flow direction value itself (path "."), and the
            // converter resource turns that value into the arrow's rotation.
            backArrow.SetBinding(VisualElement.RotationProperty, new Binding(".", converter: (IValueConverter)Resources["flowDirectionRotationConverter"], source: Device.FlowDirection));
            backStack.Children.Add(backArrow);
            var backLabel = new Label() {AutomationId = "NavBar_BackButton", HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0)};
            backLabel.SetBinding(Label.TextProperty, new TemplateBinding("BackButtonText"));
            backLabel.TextColor = (Color)Resources["Text_Inverse"];
            backLabel.FontSize = (double)Resources["Text_Sm"];
            var backTap = new TapGestureRecognizer();
            // The path goes through BindingContext, so the command comes from the templated
            // control's binding context rather than from a property on the control. Only the text
            // label receives the tap; the arrow has no recognizer.
            backTap.SetBinding(TapGestureRecognizer.CommandProperty, new TemplateBinding("BindingContext.BackCommand"));
            backLabel.GestureRecognizers.Add(backTap);
            backStack.Children.Add(backLabel);
            navigationGrid.Children.Add(backStack, 0, 0);

            var titleLabel = new Label() {AutomationId = "NavBar_Title", HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(10, 0, 10, 0), FontAttributes = FontAttributes.Bold};
            titleLabel.SetBinding(Label.TextProperty, new TemplateBinding("PageTitleText"));
            titleLabel.TextColor = (Color)Resources["Text_Inverse"];
            titleLabel.FontSize = (double)Resources["Text_Med"];
            navigationGrid.Children.Add(titleLabel, 1, 0);

            var etpBox = new BoxView() {AutomationId = "Home_CytebexImage", WidthRequest = 25, HeightRequest = 60, HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.Center};
            etpBox.BackgroundColor = (Color)Resources["Navigation_Background"];
            var etpTap = new TapGestureRecognizer();
            // The right-hand box has no content; it works only as a tap target, and its command
            // comes from the templated control's BindingContext.EtpCommand.
            etpTap.SetBinding(TapGestureRecognizer.CommandProperty, new TemplateBinding("BindingContext.EtpCommand"));
            etpBox.GestureRecognizers.Add(etpTap);
            navigationGrid.Children.Add(etpBox, 2, 0);

            var contentPresenter = new ContentPresenter() {HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand};
            contentPresenter.BackgroundColor = (Color)Resources["Page_Background"];
            // Left 0, right 3, top 1, bottom 2 place the presenter in row 1 and make it span all
            // three columns, so the page content fills the width under the bar.
            navigationGrid.Children.Add(contentPresenter, 0, 3, 1, 2);
            return navigationGrid;
        }
    }
}
