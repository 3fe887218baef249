/*
 * Immutable pairing of the bytes read with a code that describes how the read ended.
 */
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Workflow.Communication;

namespace Cytebex.Services.Workflow.Communication
{
    public class ReadResult
    {
        public ReadResult(byte[] data, ReadResultCode readResultCode)
        {
            Data = data;
            ReadResultCode = readResultCode;
        }

        public byte[] Data { get; }
        public ReadResultCode ReadResultCode { get; }

        /// <summary>
        /// The null-conditional operator means null Data prints as empty instead of throwing.
        /// </summary>
        public override string ToString() => $"ReadResult [Code={ReadResultCode} Data={Data?.AsHexString()}]";
    }
}
