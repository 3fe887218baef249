namespace PatientApp
{
    public partial class App : Prism.Unity.PrismApplication
    {
        // The template loaders that InitializeComponent (App.2) gives its control templates. Each
        // builds its template's content from the App piece that holds the body: MainPageTemplate
        // from App.3, PairingPageTemplate from App.3's LoadNavigationTemplate, ContentOnlyTemplate
        // from Xamarin.Forms.Runtime.Xaml.cs, NavigationTemplate from App.5 and
        // OverlapNavigationTemplate from App.6 (m).

        private sealed class h
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                return root.CreateNavigationTemplateContent();
            }
        }

        private sealed class j
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                return root.LoadNavigationTemplate();
            }
        }

        private sealed class k
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                return root.CreatePageTemplate().CreateContent();
            }
        }

        private sealed class l
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                return root.LoadDataTemplate();
            }
        }

        private sealed partial class m
        {
            internal object[] parentValues;
            internal App root;
        }
    }
}
