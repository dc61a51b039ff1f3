/*
 * Parses a failure-handling directive of the form EVENT;ACTION;ARGUMENTS into a failure event, an
 * action and an argument string. The constructor checks the whole payload, splits it into exactly
 * three tokens, then maps each token in turn, so any bad part aborts construction with a
 * ScriptLoadingException. Event and action tokens must match the constants below exactly. For
 * example, "DIM_FAILURE;RestartScript;3" yields DimFailure, RestartScript and "3".
 */
using Cytebex.Core.Logging;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Execution;

namespace Cytebex.Platform.IMD.Workflow.Commands
{
    public class FailureHandlingCmd : BaseCmd
    {
        /// <summary>
        /// Event tokens accepted in the first payload field; matching is ordinal and
        /// case-sensitive.
        /// </summary>
        public const string DimFailureEvent = "DIM_FAILURE";
        public const string TelemFailureEvent = "TELEM_FAILURE";

        /// <summary>
        /// Action tokens accepted in the second payload field.
        /// </summary>
        public const string DefaultFailureAction = "Default";
        public const string IgnoreAndProceedFailureAction = "IgnoreAndProceed";
        public const string RestartScriptFailureAction = "RestartScript";
        public const string TerminateNoRetryFailureAction = "TerminateNoRetry";

        public FailureHandlingCmd(string payload)
        {
            if (string.IsNullOrEmpty(payload))
            {
                throw new ScriptLoadingException("Null or empty FailureHandlingCmd payload");
            }

            var payloadTokens = ParsePayload(payload);

            FailureEvent = ParseFailureEvent(payloadTokens[0]);
            FailureAction = ParseFailureAction(payloadTokens[1]);
            // Must run after FailureAction is assigned, because ParseFailureArguments reads that
            // property to decide whether the argument is required.
            FailureArguments = ParseFailureArguments(payloadTokens[2]);
        }

        /// <summary>
        /// Failure Event for which this command applies
        /// </summary>
        public FailureEvent FailureEvent { get; }

        /// <summary>
        /// How our framework will handle a failure event
        /// </summary>
        public FailureAction FailureAction { get; }

        /// <summary>
        /// Additional arguments relative to the failure action.  For example,
        /// this may be a script (uri/gid) for RestartScript
        /// </summary>
        public string FailureArguments { get; }

        private string[] ParsePayload(string payload)
        {
            // Extra semicolons give more than three tokens and are rejected, so arguments cannot
            // contain ';'. A trailing empty field still counts: "TELEM_FAILURE;Default;" splits
            // into three tokens with an empty argument.
            string[] payloadTokens = payload.Split(';');
            if (payloadTokens.Length != 3)
            {
                throw new ScriptLoadingException("Incomplete FailureHandlingCmd payload");
            }

            return payloadTokens;
        }

        private Execution.FailureEvent ParseFailureEvent(string failureEvent)
        {
            if (string.IsNullOrEmpty(failureEvent))
            {
                throw new ScriptLoadingException("Null or empty failure event");
            }

            switch (failureEvent)
            {
                case DimFailureEvent:
                    return Execution.FailureEvent.DimFailure;
                case TelemFailureEvent:
                    return Execution.FailureEvent.TelemFailure;
                default:
                    throw new ScriptLoadingException("Invalid failure event type: " + failureEvent);
            }
        }

        private Execution.FailureAction ParseFailureAction(string failureAction)
        {
            if (string.IsNullOrEmpty(failureAction))
            {
                throw new ScriptLoadingException("Null or empty failure action");
            }

            switch (failureAction)
            {
                case DefaultFailureAction:
                    return Execution.FailureAction.Default;
                case IgnoreAndProceedFailureAction:
                    return Execution.FailureAction.IgnoreAndProceed;
                case RestartScriptFailureAction:
                    return Execution.FailureAction.RestartScript;
                case TerminateNoRetryFailureAction:
                    return Execution.FailureAction.TerminateNoRetry;
                default:
                    throw new ScriptLoadingException("Invalid failure action type: " + failureAction);
            }
        }

        private string ParseFailureArguments(string failureArgs)
        {
            // Only RestartScript checks its argument: it must be non-empty and parse with
            // int.TryParse, which also accepts a leading sign or surrounding spaces. Other actions
            // pass any string, including an empty one, through unchanged.
            if (this.FailureAction == Execution.FailureAction.RestartScript)
            {
                if (string.IsNullOrEmpty(failureArgs))
                {
                    throw new ScriptLoadingException("Null or empty required failure argument");
                }

                // Ensure integer argument for RestartScript
                if (!int.TryParse(failureArgs, out _))
                {
                    throw new ScriptLoadingException("Failure argument for RestartScript must be an integer");
                }
            }

            return failureArgs;
        }
    }
}
