using Cytebex.Platform.IMD.Workflow.Data;

namespace Cytebex.Platform.IMD.Workflow.Commands
{
    /// <summary>
    /// Marks the end of a batch of commands started by StartBatchCmd.
    /// </summary>
    public class CommitBatchCmd : BaseCmd
    {
        public CommitBatchCmd()
        {
        }
    }
}
