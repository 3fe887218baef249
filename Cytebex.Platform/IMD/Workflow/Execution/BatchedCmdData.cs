/*
 * Collects command payload bytes in the order AddToPayload receives them; Payload returns a new
 * array copy of everything added so far.
 */
using System.Collections.Generic;

namespace Cytebex.Platform.IMD.Workflow.Execution
{
    public class BatchedCmdData
    {
        List<byte> batchedCommandPayload = new List<byte>();

        public byte[] Payload { get => batchedCommandPayload.ToArray(); }
        public byte? RequestType { get; set; }

        public void AddToPayload(byte[] payload)
        {
            batchedCommandPayload.AddRange(payload);
        }
    }
}
