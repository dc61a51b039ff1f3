/*
 * Base for commands whose concrete StandardCmd list is known only at run time: a subclass fills
 * Commands inside CreateCommands from an AttributeRepository, and DeriveInstructionFor turns each
 * resulting command into a text instruction line.
 */
using Cytebex.Core.Logging;
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Communication;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Execution;

namespace Cytebex.Platform.IMD.Workflow.Commands
{
    public abstract class DynamicCmd : BaseCmd
    {
        /// <summary>
        /// Collection of commands derived at run time from GetDefObjId, or other deriebe command instruction
        /// </summary>
        public IEnumerable<StandardCmd> Commands { get; protected set; }

        public abstract void CreateCommands(AttributeRepository attributeRepository);

        public string DeriveInstructionFor(StandardCmd standardCmd)
        {
            var instructionJsonObject = new Json.Instruction
            {
                RequestType = "0x" + standardCmd.RequestType.AsHexString(false),
                Payload = standardCmd.Payload.AsHexString(" ")
            };

            // The output is the prefix plus compact single-line JSON; the shared serializer drops
            // properties left at their default values.
            return $"[Derived Command] " + Newtonsoft.Json.Linq.JObject.FromObject(instructionJsonObject, JsonSerializer)
                            .ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
