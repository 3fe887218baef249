/*
 * Gives derived dialog factories a shared static NavigateToSettings task; as written, awaiting it
 * does nothing and returns at once.
 */
using System.Threading.Tasks;
using Prism.Services;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using PatientApp.Utilities;
using Xamarin.Forms;
using PatientApp.Cloud;

namespace PatientApp.Features.Base
{
    internal class BaseDialogFactory
    {
        protected static async Task NavigateToSettings()
        {
        }
    }
}
