using Cytebex.Core.Logging;
using System;

namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    /// <summary>
    /// Exceptions regarding the parsing of a timed sequential workflow diagram
    /// </summary>
    public class WorkflowParsingException : System.Exception
    {
        /// <summary>
        /// Not derived from WorkflowExecutionException, so catching that base misses parsing
        /// errors.
        /// </summary>
        public WorkflowParsingException(string message) : base(message) { }

        public WorkflowParsingException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
