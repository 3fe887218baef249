/*
 * Marker command with no data, created for the CommitBatch instruction type.
 */
using Cytebex.Services.Workflow.Data;

namespace Cytebex.Services.Workflow.Commands
{
    public class CommitBatchCmd : BaseCmd
    {
        public CommitBatchCmd()
        {
        }
    }
}
