/*
 * A command with no data of its own; only its type distinguishes it.
 */
namespace Cytebex.Services.Workflow.Commands
{
	public class WorkflowSuccessCmd : BaseCmd
	{
		public WorkflowSuccessCmd()
		{
		}
	}
}
