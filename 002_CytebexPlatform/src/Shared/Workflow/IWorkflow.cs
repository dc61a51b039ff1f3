using Cytebex.Platform.IMD.Workflow.Json;
using Cytebex.Platform.IMD.Workflow.SessionRecord;

namespace Cytebex.Platform.IMD.Workflow
{
    /// <summary>
    /// Runs the device-interaction scripts on the implant and builds the session record from what they read
    /// </summary>
    public interface IWorkflow
    {
        /// <summary>The outcome of each script run</summary>
        DimScriptsExecutionStatus DimScriptsExecutionStatus { get; }

        /// <summary>Runs the scripts up to and including the execution-completed script</summary>
        WorkflowResult Execute(IEnumerable<DeviceInteractionScript> deviceInteractionScripts);

        /// <summary>Runs one script</summary>
        WorkflowResultCode ExecuteCustomScript(DeviceInteractionScript deviceInteractionScript);

        /// <summary>Runs the scripts after the execution-completed script</summary>
        WorkflowResult ExecutePostCommit();

        IEnumerable<DeviceInteractionScript> DeviceInteractionScripts { get; }

        /// <summary>Stops the command being run</summary>
        void Abort();

        /// <summary>The session record: the session header and the snapshots read</summary>
        string GetRawDeviceData(bool includeAllSnapshots);

        ISessionData SessionData { get; }

        bool HasPostCommitScripts { get; }

        /// <summary>Whether the clearing script ran successfully</summary>
        bool Cleared { get; }
    }
}
