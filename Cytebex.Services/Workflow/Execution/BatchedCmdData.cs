/*
 * Collects command bytes in the order they are appended, and Payload returns a new array copy of
 * the whole buffer on each read.
 */
using System.Collections.Generic;

namespace Cytebex.Services.Workflow.Execution
{
    public class BatchedCmdData
    {
        public byte[] Payload
        {
            get => batchedCommandPayload.ToArray();
        }

        public byte? RequestType { get; set; } = null;

        public BatchedCmdData()
        {
        }

        public void AddToPayload(byte[] payload)
        {
            batchedCommandPayload.AddRange(payload);
        }

        private List<byte> batchedCommandPayload = new List<byte>();
    }
}
