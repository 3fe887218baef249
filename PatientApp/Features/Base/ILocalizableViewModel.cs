/*
 * Contract for view models that can rebuild their text on demand.
 */
namespace PatientApp.Features.Base
{
    public interface ILocalizableViewModel
    {
        void RepopulateText();
    }
}
