/*
 * Builds, in code, a navigation-bar control template in which the page content overlaps the bar.
 * LoadDataTemplate lays out a three-row, three-column grid. The top row holds a back button, a
 * title and a tappable box, the second row is a transparent spacer strip, and the third holds a
 * ContentPresenter for the page. Text, visibility and tap commands come from bindings to the
 * templated parent. Colours and font sizes are read from application-wide resources, so
 * Application.Current.Resources must hold every key before the template is loaded.
 */
using Prism.Unity;
using Xamarin.Forms;

namespace PatientApp {
    public partial class App : PrismApplication {

        private sealed partial class OverlapNavigationTemplateLoader {

            /// <summary>
            /// Each call builds a fresh grid, so every control that applies the template gets its
            /// own element tree.
            /// </summary>
            internal object LoadDataTemplate() {
                Grid navigationGrid = new Grid {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    ColumnSpacing = 0,
                    RowSpacing = 0,
                    BackgroundColor = GetResource<Color>("Navigation_Background"),
                    FlowDirection = Device.FlowDirection
                };
                // Rows are 60 units for the bar, 20 for the overlap strip and the rest for
                // content. The strip's 20 matches the spacer height and the presenter's negative
                // top padding further down.
                navigationGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
                navigationGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
                navigationGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                // The outer columns size to their contents, so the back button and the right-hand
                // box take only what they need and the title column gets the remaining width.
                navigationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                navigationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                navigationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                StackLayout backButtonLayout = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    Spacing = 0
                };
                Grid.SetRow(backButtonLayout, 0);
                Grid.SetColumn(backButtonLayout, 0);
                // Hides the arrow and the back text together whenever the templated parent's
                // HasBackButton is false.
                backButtonLayout.SetBinding(VisualElement.IsVisibleProperty, TemplateBinding("HasBackButton"));

                global::PatientApp.UI.Controls.IconFontLabel backArrowLabel = new global::PatientApp.UI.Controls.IconFontLabel {
                    AutomationId = "Transmitting_ResultImageLabel",
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };
                backArrowLabel.FontSize = GetResource<double>("Text_Xsm");
                backArrowLabel.Margin = new Thickness(10, 0, 10, 0);
                backArrowLabel.Text = "\uE90A";
                backArrowLabel.TextColor = GetResource<Color>("Text_Inverse");
                // The "." path with Device.FlowDirection as source hands the flow-direction value
                // itself to the converter, so the arrow's rotation follows the device layout
                // direction.
                backArrowLabel.SetBinding(VisualElement.RotationProperty, new Binding(".", converter: GetResource<IValueConverter>("flowDirectionRotationConverter"), source: Device.FlowDirection));
                backButtonLayout.Children.Add(backArrowLabel);

                Label backButtonLabel = new Label {
                    AutomationId = "NavBar_BackButton",
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0)
                };
                backButtonLabel.SetBinding(Label.TextProperty, TemplateBinding("BackButtonText"));
                backButtonLabel.TextColor = GetResource<Color>("Text_Inverse");
                backButtonLabel.FontSize = GetResource<double>("Text_Sm");
                TapGestureRecognizer backTapGestureRecognizer = new TapGestureRecognizer();
                // The command comes from the templated parent's BindingContext. Only the text
                // label carries this recognizer, so a tap on the arrow alone does not run
                // BackCommand.
                backTapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, TemplateBinding("BindingContext.BackCommand"));
                backButtonLabel.GestureRecognizers.Add(backTapGestureRecognizer);
                backButtonLayout.Children.Add(backButtonLabel);
                navigationGrid.Children.Add(backButtonLayout);

                Label titleLabel = new Label {
                    AutomationId = "NavBar_Title",
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(10, 0, 10, 0),
                    FontAttributes = FontAttributes.Bold
                };
                Grid.SetRow(titleLabel, 0);
                Grid.SetColumn(titleLabel, 1);
                titleLabel.SetBinding(Label.TextProperty, TemplateBinding("PageTitleText"));
                titleLabel.TextColor = GetResource<Color>("Text_Inverse");
                titleLabel.FontSize = GetResource<double>("Text_Med");
                navigationGrid.Children.Add(titleLabel);

                // Painted in the bar colour, this 40-by-60 box blends into the bar and acts as a
                // tap target that runs EtpCommand from the templated parent's binding context.
                BoxView brandBox = new BoxView {
                    AutomationId = "Home_CytebexImage",
                    WidthRequest = 40,
                    HeightRequest = 60,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow(brandBox, 0);
                Grid.SetColumn(brandBox, 2);
                brandBox.BackgroundColor = GetResource<Color>("Navigation_Background");
                TapGestureRecognizer brandTapGestureRecognizer = new TapGestureRecognizer();
                brandTapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, TemplateBinding("BindingContext.EtpCommand"));
                brandBox.GestureRecognizers.Add(brandTapGestureRecognizer);
                navigationGrid.Children.Add(brandBox);

                // Spans all three columns of row 1 so the 20-unit strip stays transparent across
                // the full width.
                BoxView spacerBox = new BoxView {
                    HeightRequest = 20,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Color = Color.Transparent
                };
                Grid.SetRow(spacerBox, 1);
                Grid.SetColumn(spacerBox, 0);
                Grid.SetColumnSpan(spacerBox, 3);
                navigationGrid.Children.Add(spacerBox);

                // A top padding of -20 pulls the presented content up by the height of row 1, so
                // it starts over the spacer strip. Changing one of these 20s without the other
                // breaks the overlap.
                ContentPresenter contentPresenter = new ContentPresenter {
                    Padding = new Thickness(0, -20, 0, 0),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                Grid.SetRow(contentPresenter, 2);
                Grid.SetColumn(contentPresenter, 0);
                Grid.SetColumnSpan(contentPresenter, 3);
                contentPresenter.BackgroundColor = GetResource<Color>("Page_Background");
                navigationGrid.Children.Add(contentPresenter);

                return navigationGrid;
            }

            /// <summary>
            /// Binds relative to the control that applies this template, so paths name that
            /// control's properties, and "BindingContext.X" reaches into its binding context.
            /// </summary>
            private static Binding TemplateBinding(string path) {
                return new Binding(path, source: RelativeBindingSource.TemplatedParent);
            }

            /// <summary>
            /// Reads the value once when the template is built and casts it. A missing key or a
            /// value of another type makes the call throw, and later replacement of the resource
            /// does not reach elements already built.
            /// </summary>
            private static T GetResource<T>(string key) {
                return (T)Application.Current.Resources[key];
            }
        }
    }
}
