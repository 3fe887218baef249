/*
 * Turns a parsed instruction into a command object by matching its CmdType string. Where a command
 * needs bytes, hex-string fields are converted first; other commands receive the payload string as
 * it is. Every created command is then given a compact JSON copy of its instruction, which
 * ToString returns. An unknown type stops script loading with an exception, so no half-built
 * command is returned.
 */
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Workflow.Exceptions;
using Cytebex.Services.Workflow.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Services.Workflow.Commands
{
    public static class CommandFactory
    {

        public static ICommand Create(Instruction instruction)
        {
            ICommand command = null;

            // Matching is exact and case-sensitive, so script CmdType values must be spelled
            // exactly as in the case labels below.
            switch (instruction.CmdType)
            {
                case "Standard":
                    // Both the request type and the payload are decoded from hex here, and the
                    // header label and undefined flag are passed through.
                    command = new StandardCmd(instruction.RequestType.HexStringAsByte(), instruction.Payload.HexStringAsByteArray(), instruction.HeaderLabel, instruction.AllowUndefined);
                    break;

                case "SetStored":
                    // SetStored and the list-based commands receive the payload as a raw string
                    // with no hex decoding; their constructors decide how to read it.
                    command = new SetStoredCmd(instruction.RequestType.HexStringAsByte(), instruction.Payload);
                    break;

                case "GetObjectsFromAttribute":
                    command = new GetObjectsFromAttributeCmd(instruction.RequestType.HexStringAsByte(), instruction.Payload, instruction.SingleEntrySize);
                    break;

                case "GetObjectsFromEachAttributeInList":
                    command = new GetObjectsFromEachAttributeInListCmd(instruction.RequestType.HexStringAsByte(), instruction.Payload, instruction.SingleEntrySize);
                    break;

                case "GetClockAttribute":
                    command = new GetClockAttributeCmd(instruction.RequestType.HexStringAsByte(), instruction.Payload.HexStringAsByteArray());
                    break;

                case "SetAttribruteForEachObjectInList":
                    command = new SetAttribruteForEachObjectInListCmd(instruction.RequestType.HexStringAsByte(), instruction.Payload, instruction.SingleEntrySize);
                    break;

                case "StartBatch":
                    // The batch markers and WorkflowSuccess take no instruction data at all.
                    command = new StartBatchCmd();
                    break;

                case "CommitBatch":
                    command = new CommitBatchCmd();
                    break;

                case "SessionRecordDataSetName":
                    command = new SessionRecordDataSetNameCmd(instruction.Payload);
                    break;

                case "WorkflowSuccess":
                    command = new WorkflowSuccessCmd();
                    break;

                default:
                    // The throw happens before anything is assigned, so the null command is never
                    // dereferenced below.
                    throw new ScriptLoadingException("No command implementation for CmdType=" + instruction.CmdType);
            }

            // Uses the shared serializer, so default-valued instruction fields are dropped, and
            // writes everything on one line without indentation.
            command.Instruction = JObject.FromObject(instruction, BaseCmd.JsonSerializer).ToString(Newtonsoft.Json.Formatting.None);
            return command;
        }
    }
}
