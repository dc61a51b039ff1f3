/*
 * Only forwards the request type and payload to StandardCmd, using the same fixed constructor
 * flags as GetBleSessionConfirmationAttributeCmd; it adds no members.
 */
using Cytebex.Core.Logging;
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Execution;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;

namespace Cytebex.Platform.IMD.Workflow.Commands
{
    public class GetClockAttributeCmd : StandardCmd
    {
        public GetClockAttributeCmd(byte requestType, byte[] payload) : base(requestType, payload, null, false, true, false, false)
        {
        }
    }
}
