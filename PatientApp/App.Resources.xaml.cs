/*
 * Builds the app-wide resource dictionary of colors, font sizes, button styles and control
 * templates, which pages look up by key.
 */
#pragma warning disable 1591

namespace PatientApp {
    
    
    public partial class App : global::Prism.Unity.PrismApplication {
        
        /// <summary>
        /// Keys must stay unique, because ResourceDictionary.Add throws on a duplicate key.
        /// </summary>
        private void InitializeComponent() {
            global::Xamarin.Forms.ResourceDictionary resources = new global::Xamarin.Forms.ResourceDictionary();
            this.Resources = resources;

            resources.Add("flowDirectionRotationConverter", new global::PatientApp.UI.Converters.FlowDirectionRotationConverter());

            global::Xamarin.Forms.Color buttonPrimary = global::Xamarin.Forms.Color.FromRgba(0, 146, 217, 255);
            global::Xamarin.Forms.Color buttonInverse = global::Xamarin.Forms.Color.White;
            global::Xamarin.Forms.Color buttonDisabled = global::Xamarin.Forms.Color.FromRgba(214, 214, 214, 255);
            global::Xamarin.Forms.Color textInverse = global::Xamarin.Forms.Color.White;
            double textButtonMed = 22d;
            double textButtonSm = 20d;

            resources.Add("Primary", global::Xamarin.Forms.Color.FromRgba(0, 146, 217, 255));
            resources.Add("Primary_Dark", global::Xamarin.Forms.Color.FromRgba(8, 80, 112, 255));
            resources.Add("Primary_Light", global::Xamarin.Forms.Color.FromRgba(234, 248, 255, 255));
            resources.Add("Accent", global::Xamarin.Forms.Color.FromRgba(0, 146, 217, 255));
            resources.Add("LighGrey", global::Xamarin.Forms.Color.FromRgba(240, 240, 240, 255));
            resources.Add("Button_Primary", buttonPrimary);
            resources.Add("Button_Inverse", buttonInverse);
            resources.Add("Button_Disabled", buttonDisabled);
            resources.Add("Text_Primary", global::Xamarin.Forms.Color.FromRgba(0, 146, 217, 255));
            resources.Add("Text_Dark", global::Xamarin.Forms.Color.FromRgba(61, 61, 61, 255));
            resources.Add("Text_Light", global::Xamarin.Forms.Color.FromRgba(106, 115, 122, 255));
            resources.Add("Text_Faint", global::Xamarin.Forms.Color.FromRgba(214, 214, 214, 255));
            resources.Add("Text_Inverse", textInverse);
            resources.Add("Text_Link", global::Xamarin.Forms.Color.Blue);
            resources.Add("Text_Success", global::Xamarin.Forms.Color.FromRgba(0, 177, 64, 255));
            resources.Add("Text_Error", global::Xamarin.Forms.Color.FromRgba(71, 10, 104, 255));
            resources.Add("Page_Background", global::Xamarin.Forms.Color.White);
            resources.Add("Navigation_Background", global::Xamarin.Forms.Color.FromRgba(8, 80, 112, 255));
            resources.Add("Warning_Bar_Background", global::Xamarin.Forms.Color.FromRgba(255, 209, 0, 255));
            resources.Add("Alert_Banner_Background", global::Xamarin.Forms.Color.FromRgba(255, 209, 0, 255));
            resources.Add("Text_Xlg", 24d);
            resources.Add("Text_Lg", 20d);
            resources.Add("Text_Med", 18d);
            resources.Add("Text_Sm", 16d);
            resources.Add("Text_Xsm", 14d);
            resources.Add("Text_Button_Lg", 24d);
            resources.Add("Text_Button_Med", textButtonMed);
            resources.Add("Text_Button_Sm", textButtonSm);

            global::Xamarin.Forms.Style primarySolid = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Button));
            global::Xamarin.Forms.Trigger primarySolidEnabled = CreateEnabledTrigger(true);
            primarySolidEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, buttonPrimary));
            primarySolidEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.BorderColorProperty, buttonPrimary));
            primarySolid.Triggers.Add(primarySolidEnabled);
            global::Xamarin.Forms.Trigger primarySolidDisabled = CreateEnabledTrigger(false);
            primarySolidDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, buttonDisabled));
            primarySolidDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.BorderColorProperty, buttonDisabled));
            primarySolid.Triggers.Add(primarySolidDisabled);
            primarySolid.Setters.Add(CreateSetter(global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.Fill));
            primarySolid.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.BorderWidthProperty, 2d));
            primarySolid.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.CornerRadiusProperty, 5));
            primarySolid.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.HeightRequestProperty, 50d));
            primarySolid.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.FontAttributesProperty, global::Xamarin.Forms.FontAttributes.Bold));
            primarySolid.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.FontSizeProperty, textButtonMed));
            primarySolid.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextColorProperty, textInverse));
            resources.Add("PrimarySolid", primarySolid);

            global::Xamarin.Forms.Style primaryOutline = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Button));
            global::Xamarin.Forms.Trigger primaryOutlineEnabled = CreateEnabledTrigger(true);
            primaryOutlineEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.BorderColorProperty, buttonPrimary));
            primaryOutlineEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextColorProperty, buttonPrimary));
            primaryOutline.Triggers.Add(primaryOutlineEnabled);
            global::Xamarin.Forms.Trigger primaryOutlineDisabled = CreateEnabledTrigger(false);
            primaryOutlineDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.BorderColorProperty, buttonDisabled));
            primaryOutlineDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextColorProperty, buttonDisabled));
            primaryOutline.Triggers.Add(primaryOutlineDisabled);
            primaryOutline.Setters.Add(CreateSetter(global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.Fill));
            primaryOutline.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.BorderWidthProperty, 2d));
            primaryOutline.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.CornerRadiusProperty, 5));
            primaryOutline.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.HeightRequestProperty, 50d));
            primaryOutline.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.FontAttributesProperty, global::Xamarin.Forms.FontAttributes.Bold));
            primaryOutline.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, buttonInverse));
            primaryOutline.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.FontSizeProperty, textButtonMed));
            resources.Add("PrimaryOutline", primaryOutline);

            global::Xamarin.Forms.Style backEnabled = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Button));
            backEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, global::Xamarin.Forms.Color.Transparent));
            backEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.FontSizeProperty, 30d));
            backEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextProperty, "\uE90A"));
            backEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextColorProperty, buttonPrimary));
            resources.Add("Back_Enabled", backEnabled);

            global::Xamarin.Forms.Style backDisabled = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Button));
            backDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, global::Xamarin.Forms.Color.Transparent));
            backDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.FontSizeProperty, 40d));
            backDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextProperty, "\uE90A"));
            backDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextColorProperty, buttonDisabled));
            resources.Add("Back_Disabled", backDisabled);

            global::Xamarin.Forms.Style nextEnabled = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Button));
            nextEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, global::Xamarin.Forms.Color.Transparent));
            nextEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextProperty, "\uE938"));
            nextEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextColorProperty, buttonPrimary));
            resources.Add("Next_Enabled", nextEnabled);

            global::Xamarin.Forms.Style nextDisabled = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Button));
            nextDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, global::Xamarin.Forms.Color.Transparent));
            nextDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextProperty, "\uE938"));
            nextDisabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextColorProperty, buttonDisabled));
            resources.Add("Next_Disabled", nextDisabled);

            global::Xamarin.Forms.Style textOnlyEnabled = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Button));
            textOnlyEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.StartAndExpand));
            textOnlyEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, global::Xamarin.Forms.Color.Transparent));
            textOnlyEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.VisualElement.HeightRequestProperty, 75d));
            textOnlyEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.BorderWidthProperty, 0d));
            textOnlyEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.CornerRadiusProperty, 0));
            textOnlyEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.TextColorProperty, buttonPrimary));
            textOnlyEnabled.Setters.Add(CreateSetter(global::Xamarin.Forms.Button.FontSizeProperty, textButtonSm));
            resources.Add("TextOnly_Enabled", textOnlyEnabled);

            #pragma warning disable 0612, 0618
            global::Xamarin.Forms.ControlTemplate mainPageTemplate = new global::Xamarin.Forms.ControlTemplate();
            ((global::Xamarin.Forms.Internals.IDataTemplate)mainPageTemplate).LoadTemplate = new global::PatientApp.App.MainPageTemplateLoader() {
                parentValues = new object[]{mainPageTemplate, resources, this},
                root = this
            }
            .LoadDataTemplate;
            resources.Add("MainPageTemplate", mainPageTemplate);

            global::Xamarin.Forms.ControlTemplate pairingPageTemplate = new global::Xamarin.Forms.ControlTemplate();
            ((global::Xamarin.Forms.Internals.IDataTemplate)pairingPageTemplate).LoadTemplate = new global::PatientApp.App.PairingPageTemplateLoader() {
                parentValues = new object[]{pairingPageTemplate, resources, this},
                root = this
            }
            .LoadDataTemplate;
            resources.Add("PairingPageTemplate", pairingPageTemplate);

            global::Xamarin.Forms.ControlTemplate contentOnlyTemplate = new global::Xamarin.Forms.ControlTemplate();
            ((global::Xamarin.Forms.Internals.IDataTemplate)contentOnlyTemplate).LoadTemplate = new global::PatientApp.App.ContentOnlyTemplateLoader() {
                parentValues = new object[]{contentOnlyTemplate, resources, this},
                root = this
            }
            .LoadDataTemplate;
            resources.Add("ContentOnlyTemplate", contentOnlyTemplate);

            global::Xamarin.Forms.ControlTemplate navigationTemplate = new global::Xamarin.Forms.ControlTemplate();
            ((global::Xamarin.Forms.Internals.IDataTemplate)navigationTemplate).LoadTemplate = new global::PatientApp.App.NavigationTemplateLoader() {
                parentValues = new object[]{navigationTemplate, resources, this},
                root = this
            }
            .LoadDataTemplate;
            resources.Add("NavigationTemplate", navigationTemplate);

            global::Xamarin.Forms.ControlTemplate overlapNavigationTemplate = new global::Xamarin.Forms.ControlTemplate();
            ((global::Xamarin.Forms.Internals.IDataTemplate)overlapNavigationTemplate).LoadTemplate = new global::PatientApp.App.OverlapNavigationTemplateLoader() {
                parentValues = new object[]{overlapNavigationTemplate, resources, this},
                root = this
            }
            .LoadDataTemplate;
            resources.Add("OverlapNavigationTemplate", overlapNavigationTemplate);
            #pragma warning restore 0612, 0618

            this.Resources = resources;
        }

        private static global::Xamarin.Forms.Setter CreateSetter(global::Xamarin.Forms.BindableProperty property, object value) {
            return new global::Xamarin.Forms.Setter { Property = property, Value = value };
        }

        /// <summary>
        /// The styles add one trigger for true and one for false, so a Button's colors switch as
        /// IsEnabled changes.
        /// </summary>
        private static global::Xamarin.Forms.Trigger CreateEnabledTrigger(bool isEnabled) {
            return new global::Xamarin.Forms.Trigger(typeof(global::Xamarin.Forms.Button)) {
                Property = global::Xamarin.Forms.VisualElement.IsEnabledProperty,
                Value = isEnabled
            };
        }
    }
}
#pragma warning restore 1591
