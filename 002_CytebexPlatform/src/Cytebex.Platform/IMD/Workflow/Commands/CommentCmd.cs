/*
 * Carries a comment string in the command list; the constructor sets only Comment, so the
 * inherited Instruction, and with it ToString, stays null until assigned.
 */
using Cytebex.Core.Logging;
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Communication;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Execution;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;

namespace Cytebex.Platform.IMD.Workflow.Commands
{
    public class CommentCmd : BaseCmd
    {
        public CommentCmd(string comment)
        {
            Comment = comment;
        }

        public string Comment { get; }
    }
}
