// Stands in for Prism (not served here): the alerts that the app's view models show. Written from
// the app's callers.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Prism.Services
{
    /// <summary>
    /// Shows alerts over the page on screen.
    /// </summary>
    public interface IPageDialogService
    {
        /// <summary>
        /// An alert with one button; completes when it is dismissed.
        /// </summary>
        Task DisplayAlertAsync(string title, string message, string cancelButton);

        /// <summary>
        /// An alert with two buttons; true when the accept button was chosen.
        /// </summary>
        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);
    }

    /// <summary>
    /// Shows the alerts through the application's main page.
    /// </summary>
    internal class PageDialogService : IPageDialogService
    {
        public Task DisplayAlertAsync(string title, string message, string cancelButton)
        {
            return Application.Current.MainPage.DisplayAlert(title, message, cancelButton);
        }

        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
        {
            return Application.Current.MainPage.DisplayAlert(title, message, acceptButton, cancelButton);
        }
    }
}
