/*
 * Base for workflow commands: it keeps the instruction's JSON text, which ToString returns, and
 * holds the JSON settings shared by all commands.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Services.Workflow.Commands
{
    public class BaseCmd : ICommand
    {
        /// <summary>
        /// Fields that hold default values, such as nulls, are left out of serialized instructions.
        /// </summary>
        public static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore };

        public static readonly JsonSerializer JsonSerializer = JsonSerializer.Create(JsonSerializerSettings);

        public string Instruction { get; set; }

        public override string ToString() => Instruction;
    }
}
