namespace PatientApp
{
    public partial class App : Prism.Unity.PrismApplication
    {
        // The template loaders that InitializeComponent (App.Resources) gives its control templates.
        // Each builds its template's content from the App piece that holds the body:
        // MainPageTemplate and PairingPageTemplate from App.MainAndPairingTemplates,
        // ContentOnlyTemplate from App.ContentOnlyTemplate, NavigationTemplate from
        // App.NavigationTemplate and OverlapNavigationTemplate from App.OverlapNavigationTemplate.

        private sealed class MainPageTemplateLoader
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                return root.CreateMainPageTemplateContent();
            }
        }

        private sealed class PairingPageTemplateLoader
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                return root.LoadPairingPageTemplate();
            }
        }

        private sealed class ContentOnlyTemplateLoader
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                return root.CreatePageTemplate().CreateContent();
            }
        }

        private sealed class NavigationTemplateLoader
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                return root.LoadNavigationTemplate();
            }
        }

        private sealed partial class OverlapNavigationTemplateLoader
        {
            internal object[] parentValues;
            internal App root;
        }
    }
}
