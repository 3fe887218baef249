/*
 * Supplies default title, localized back-button text and back-button visibility for navigation
 * page view models, which subclasses override.
 */
using Cytebex.Services.Platform.Common.Extensions;
using Prism.Navigation;
using Prism.Services;

namespace PatientApp.Features.Base
{
    public abstract class BaseNavigationViewModel : BaseViewModel
    {
        public BaseNavigationViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
        }

        public virtual string TitleText => " ";

        public virtual string BackButtonText => "label.back".Localize();

        public virtual bool HasBackButton => true;

        /// <summary>
        /// Only the two text properties are re-raised; HasBackButton is not refreshed here.
        /// </summary>
        public override void RepopulateText()
        {
            base.RepopulateText();
            RaisePropertyChanged("TitleText");
            RaisePropertyChanged("BackButtonText");
        }
    }
}
