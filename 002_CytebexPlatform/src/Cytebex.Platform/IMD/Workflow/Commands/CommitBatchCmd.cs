/*
 * A command with no state of its own beyond the inherited Instruction and ReadTimeout; only its
 * type sets it apart from BaseCmd.
 */
using Cytebex.Core.Logging;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Execution;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using Newtonsoft.Json;

namespace Cytebex.Platform.IMD.Workflow.Commands
{
    public class CommitBatchCmd : BaseCmd
    {
        public CommitBatchCmd()
        {
        }
    }
}
