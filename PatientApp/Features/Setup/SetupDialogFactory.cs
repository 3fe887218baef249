/*
 * Static helpers that show one alert each during setup and pairing, all through the given
 * IPageDialogService.DisplayAlertAsync, and return its Task so callers can await the alert. Most
 * helpers resolve their title, message and button text from localization keys with Localize. The
 * helpers share no state, so they can be called in any order.
 */
using System.Threading.Tasks;
using Cytebex.Services.Platform.Common.Extensions;
using PatientApp.Features.Base;
using Prism.Services;

namespace PatientApp.Features.Setup
{
    internal class SetupDialogFactory : BaseDialogFactory
    {
        /// <summary>
        /// Only the title is localized here; the caller supplies the message body, so the text must
        /// already be localized before it is passed in.
        /// </summary>
        public static Task ShowLockedOutMessageDialogAsync(IPageDialogService pageDialogService, string dialogMsgText)
        {
            return pageDialogService.DisplayAlertAsync("msg.title.max_attempts".Localize(), dialogMsgText, "label.ok".Localize());
        }

        public static Task ShowInvalidActivationCodeDialogAsync(IPageDialogService pageDialogService)
        {
            return pageDialogService.DisplayAlertAsync("msg.title.same_code_ac_fail".Localize(),
                "msg.text.same_code_ac_fail".Localize(), "label.ok".Localize());
        }

        public static Task ShowPairingUnsuccessfulDialogAsync(IPageDialogService pageDialogService)
        {
            return pageDialogService.DisplayAlertAsync("msg.title.bonding_unsuccessful".Localize(),
                "msg.text.bonding_unsuccessful".Localize(), "label.ok".Localize());
        }

        /// <summary>
        /// The single button reads "try again" rather than OK, but it only dismisses the alert; any
        /// retry is up to the caller after the returned Task completes.
        /// </summary>
        public static Task ShowPairingConnectionProblemDialogAsync(IPageDialogService pageDialogService)
        {
            return pageDialogService.DisplayAlertAsync("msg.title.connection_problem".Localize(),
                "msg.text.connection_problem".Localize(), "label.try_again".Localize());
        }

        public static Task ShowPairingModelMismatchDialogAsync(IPageDialogService pageDialogService)
        {
            return pageDialogService.DisplayAlertAsync("msg.title.bonding_unsuccessful".Localize(),
            "msg.text.bonding_unsuccessful_modelnum_mismatch".Localize(), "label.ok".Localize());
        }

        /// <summary>
        /// Uses exactly the same title and message keys as ShowPairingUnsuccessfulDialogAsync, so
        /// the user sees the two cases identically.
        /// </summary>
        public static Task ShowPairingInvalidCredentialDialogAsync(IPageDialogService pageDialogService)
        {
            return pageDialogService.DisplayAlertAsync("msg.title.bonding_unsuccessful".Localize(),
                "msg.text.bonding_unsuccessful".Localize(), "label.ok".Localize());
        }

        /// <summary>
        /// Title and text are shown as passed with no Localize call, so callers provide
        /// display-ready strings; only the OK label is localized.
        /// </summary>
        public static Task ShowRationaleMessageDialogAsync(IPageDialogService pageDialogService, string title, string text)
        {
            return pageDialogService.DisplayAlertAsync(title, text, "label.ok".Localize());
        }

        public static Task ShowServiceAppDialogAsync(IPageDialogService pageDialogService)
        {
            return pageDialogService.DisplayAlertAsync("msg.title.bonding_unsuccessful".Localize(),
                "msg.text.bonding_unsuccessful_service_app".Localize(), "label.ok".Localize());
        }
    }
}
