/*
 * A WorkflowExecutionException that takes only a message, with no inner-exception overload.
 */
using Cytebex.Core.Logging;

namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    public class BluetoothOffException : WorkflowExecutionException
    {
        public BluetoothOffException(string message) : base(message)
        {
        }
    }
}
