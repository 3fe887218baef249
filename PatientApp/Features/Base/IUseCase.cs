/*
 * Synchronous single-operation contract: Execute takes one parameters value and returns a result.
 */
namespace PatientApp.Features.Base
{
    public interface IUseCase<Params, Result>
    {
        Result Execute(Params parameters);
    }
}
