using Cytebex.Core.Logging;
using System;

namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    /// <summary>
    /// Exceptions regarding the loading of a script into memory
    /// </summary>
    public class ScriptLoadingException : Exception
    {
        /// <summary>
        /// Raised while building script commands, for example by FailureHandlingCmd for malformed
        /// payloads.
        /// </summary>
        public ScriptLoadingException(string message) : base(message) { }

        public ScriptLoadingException(string message, Exception innerException) : base(message, innerException) { }
    }
}
