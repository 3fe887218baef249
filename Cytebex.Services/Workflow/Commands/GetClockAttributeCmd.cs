/*
 * Standard command for the GetClockAttribute instruction; it adds nothing to its base.
 */
namespace Cytebex.Services.Workflow.Commands
{
    public class GetClockAttributeCmd : StandardCmd
    {
        public GetClockAttributeCmd(byte requestType, byte[] payload) : base(requestType, payload)
        {
        }
    }
}
