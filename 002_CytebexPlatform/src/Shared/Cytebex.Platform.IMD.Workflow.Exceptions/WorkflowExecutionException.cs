/*
 * Base of the decoding, read, write, abort and Bluetooth-off exceptions; script loading and
 * execution exceptions derive from Exception, so catching this misses them.
 */
using Cytebex.Core.Logging;
using System;

namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    public class WorkflowExecutionException : Exception
    {
        public WorkflowExecutionException(string message) : base(message)
        {
        }

        public WorkflowExecutionException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
