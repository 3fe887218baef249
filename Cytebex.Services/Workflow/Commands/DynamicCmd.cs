/*
 * Base for commands that expand into standard commands built from the attribute repository, and
 * that can describe each generated command as a derived instruction.
 */
using System.Collections.Generic;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Workflow.Data;
using Cytebex.Services.Workflow.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Services.Workflow.Commands
{
    public abstract class DynamicCmd : BaseCmd
    {
        public IEnumerable<StandardCmd> Commands { get; protected set; }

        /// <summary>
        /// Subclasses set Commands here from the repository contents; Commands stays null until a
        /// subclass assigns it.
        /// </summary>
        public abstract void CreateCommands(AttributeRepository attributeRepository);

        public string DeriveInstructionFor(StandardCmd standardCmd)
        {
            // Only the request type and payload are filled in; the other fields stay at their
            // defaults and the shared settings omit them.
            Instruction derivedInstruction = new Instruction();
            derivedInstruction.RequestType = "0x" + standardCmd.RequestType.AsHexString(false);
            derivedInstruction.Payload = standardCmd.Payload.AsHexString();

            // The prefix sets generated commands apart from script-defined ones in the instruction
            // text.
            return "[Derived Command] " + JObject.FromObject(derivedInstruction, BaseCmd.JsonSerializer).ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
