/*
 * Page extending BaseWebPage; its only own code loads the page's XAML markup when constructed.
 */
namespace PatientApp.Features.Setup.Tutorial {
    
    
    /// <summary>
    /// TutorialPage
    /// </summary>
    public partial class TutorialPage : global::PatientApp.Features.Base.BaseWebPage {
        
        public TutorialPage() {
            // Builds the XAML-declared elements, so it must run before anything uses them.
            this.InitializeComponent();
        }
    }
}
