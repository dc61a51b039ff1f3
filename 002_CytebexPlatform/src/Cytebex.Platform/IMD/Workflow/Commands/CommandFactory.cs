/*
 * Turns a parsed workflow Instruction into a runnable command by matching its CmdType string
 * against a fixed set of names and calling the matching constructor. Some commands receive
 * RequestType and Payload converted through the hex extensions, others take the Payload string
 * unchanged, and the batch and marker commands take no arguments. After construction, every
 * command is given the instruction itself as compact JSON and the instruction's ReadTimeout.
 */
using Cytebex.Core.Logging;
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Execution;
using Cytebex.Platform.IMD.Workflow.Json;
using Newtonsoft.Json.Linq;
using CommandProcessing = Cytebex.Platform.IMD.Workflow.Execution.Protocol;

namespace Cytebex.Platform.IMD.Workflow.Commands
{
    public static class CommandFactory
    {
        public static ICommand Create(Instruction instruction)
        {
            ICommand command;

            // The string match is case-sensitive and exact, so "standard" or a CmdType with extra
            // spaces falls through to the default case. A null CmdType also reaches the default
            // case.
            switch (instruction.CmdType)
            {
                case "Standard":
                    // RequestType goes through HexStringAsByte and Payload through
                    // HexStringAsByteArray, so both must be hex text here. The three trailing
                    // flags are fixed for every Standard instruction.
                    command = new StandardCmd(instruction.RequestType.HexStringAsByte(),
                                              instruction.Payload.HexStringAsByteArray(),
                                              instruction.HeaderLabel,
                                              instruction.AllowUndefined,
                                              true,
                                              false,
                                              false);
                    break;
                case "SetStored":
                    // The Payload string is passed unchanged here, unlike the Standard case.
                    command = new SetStoredCmd(instruction.RequestType.HexStringAsByte(),
                                               instruction.Payload);
                    break;
                case "GetObjectsFromAttribute":
                    command = new GetObjectsFromAttributeCmd(instruction.RequestType.HexStringAsByte(),
                                                             instruction.Payload,
                                                             instruction.SingleEntrySize);
                    break;
                case "GetObjectsFromEachAttributeInList":
                    command = new GetObjectsFromEachAttributeInListCmd(instruction.RequestType.HexStringAsByte(),
                                                                       instruction.Payload,
                                                                       instruction.SingleEntrySize);
                    break;
                case "GetClockAttribute":
                    command = new GetClockAttributeCmd(instruction.RequestType.HexStringAsByte(),
                                                       instruction.Payload.HexStringAsByteArray());
                    break;
                // This label must match the CmdType text in scripts character for character,
                // including its spelling, even though the class name differs.
                case "SetAttribruteForEachObjectInList":
                    command = new SetAttributeForEachObjectInListCmd(instruction.RequestType.HexStringAsByte(),
                                                                      instruction.Payload,
                                                                      instruction.SingleEntrySize);
                    break;
                case "StartBatch":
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
                case "Comment":
                    command = new CommentCmd(instruction.Payload);
                    break;
                case "FailureHandling":
                    command = new FailureHandlingCmd(instruction.Payload);
                    break;
                default:
                    // An unknown CmdType stops script loading with this exception instead of
                    // returning null, so callers never get an unset command.
                    throw new ScriptLoadingException($"No command implementation for CmdType={instruction.CmdType}");
            }

            // This runs after the switch, so it applies to every case. It serializes the whole
            // Instruction with the shared BaseCmd serializer into single-line JSON that stays
            // attached to the command.
            command.Instruction = JObject.FromObject(instruction, BaseCmd.JsonSerializer).ToString(Newtonsoft.Json.Formatting.None);

            command.ReadTimeout = instruction.ReadTimeout;

            return command;
        }
    }
}
