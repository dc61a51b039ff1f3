using CommandProcessing = Cytebex.Platform.IMD.Workflow.Execution.Protocol;

namespace Cytebex.Platform.IMD.Workflow.Execution
{
    public class ExecutionResult
    {
        /// <summary>
        /// ResponseBytes is null when no bytes are passed and is stored uncopied, so check it
        /// before decoding.
        /// </summary>
        public ExecutionResult(CommandResult commandResult, byte[] responseBytes = null)
        {
            CommandResult = commandResult;
            ResponseBytes = responseBytes;
        }

        /// <summary>
        /// Result of the command execution, describing whether the command ran successfully or if it failed in some way.
        /// </summary>
        public CommandResult CommandResult { get; }

        /// <summary>
        /// Raw byte array of the sensor's response. The user of this type can use static functions within the
        /// CommandProcessing namespace (eg CommandProcessing.DecodingProtocol...) to inspect the response.
        /// </summary>
        public byte[] ResponseBytes { get; }
    }
}
