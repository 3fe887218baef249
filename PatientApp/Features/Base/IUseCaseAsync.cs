using System.Threading.Tasks;

namespace PatientApp.Features.Base
{
    /**
     * This use case uses await / async to handle requests. 
     */
    public interface IUseCaseAsync<Params, Result>
    {
        /// <summary>
        /// Cancel is separate from the task, so implementations must observe it themselves.
        /// </summary>
        Task<Result> ExecuteAsync(Params parameters);
        void Cancel();
    }
}
