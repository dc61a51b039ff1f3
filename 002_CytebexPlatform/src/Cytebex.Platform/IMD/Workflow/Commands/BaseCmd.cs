/*
 * Base for workflow commands: it holds the instruction text and read timeout, and shares one
 * Newtonsoft serializer that leaves out default-valued properties. ToString returns the
 * instruction text.
 */
using Cytebex.Platform.IMD.Workflow.Communication;
using Newtonsoft.Json;

namespace Cytebex.Platform.IMD.Workflow.Commands
{
    public class BaseCmd : ICommand
    {
        public static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.Ignore
        };
        public static readonly JsonSerializer JsonSerializer = JsonSerializer.Create(JsonSerializerSettings);

        public string Instruction { get; set; }
        public int ReadTimeout { get; set; }

        public override string ToString()
        {
            return Instruction;
        }
    }
}
