/*
 * Builds a page control template holding only a content presenter that fills the page, takes its
 * background from app resources and follows the device's text direction.
 */
namespace PatientApp {
    
    
    public partial class App : global::Prism.Unity.PrismApplication {
        
        private global::Xamarin.Forms.ControlTemplate CreatePageTemplate() {
            return new global::Xamarin.Forms.ControlTemplate(() => {
                global::Xamarin.Forms.ContentPresenter contentPresenter = new global::Xamarin.Forms.ContentPresenter();
                contentPresenter.HorizontalOptions = global::Xamarin.Forms.LayoutOptions.FillAndExpand;
                contentPresenter.VerticalOptions = global::Xamarin.Forms.LayoutOptions.FillAndExpand;
                // This is read each time the template is applied, and a missing key or a value
                // that isn't a Color throws then.
                contentPresenter.BackgroundColor = (global::Xamarin.Forms.Color)this.Resources["Page_Background"];
                contentPresenter.FlowDirection = global::Xamarin.Forms.Device.FlowDirection;
                return contentPresenter;
            });
        }
    }
}
