/*
 * Page deriving from BaseWebPage whose constructor only builds its XAML-declared layout.
 */
namespace PatientApp.Features.Terms
{
    public partial class TermsWebPage : Features.Base.BaseWebPage
    {
        public TermsWebPage()
        {
            InitializeComponent();
        }
    }
}
