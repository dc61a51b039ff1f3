using Cytebex.Core.Logging;
using Cytebex.Platform.IMD.Workflow.Execution;
using System;

namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    /// <summary>
    /// Exceptions regarding the script's execution in the execution of a behavior 
    /// </summary>
    public class ScriptExecutionException : Exception
    {
        /// <summary>
        /// Derives straight from Exception, outside the WorkflowExecutionException family, so it
        /// needs its own catch.
        /// </summary>
        public ScriptExecutionException(string message) : base(message) { }

        public ScriptExecutionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
