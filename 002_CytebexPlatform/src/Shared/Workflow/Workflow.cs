/*
 * Runs a sequence of device interaction scripts against an implant through a CommandExecutor and
 * tracks how each one ended. Execute first splits the scripts at the completion script into an
 * interrogation list and a post-commit list, then runs the interrogation list in order and stops
 * at the first script that does not succeed. ExecutePostCommit runs the remaining list later. The
 * snapshot repositories dictionary is shared with the executor, and GetRawDeviceData later reads
 * it to build session data and snapshots. The per-script status keys that PreprocessScripts
 * creates are filled in through a running index that both execution methods advance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Workflow.Communication;
using Cytebex.Platform.IMD.Workflow.Commands;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Execution;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using Cytebex.Platform.IMD.Workflow.Json;
using Cytebex.Platform.IMD.Workflow.SessionRecord;

namespace Cytebex.Platform.IMD.Workflow
{
    /// <inheritdoc cref="IWorkflow"/>
    public class Workflow : IWorkflow
    {
        /// <summary>
        /// This is the last script that can be executed as part of the interrogation of the Device but also the script that needs to be executed
        /// in order to start any future interrogations and/or therapy changes.
        /// </summary>
        public const string ExecutionCompletedScriptID = "830";

        /// <summary>
        /// ClearedScriptID
        /// </summary>
        public const string ClearedScriptID = "887";

        /// <summary>
        /// Created once in the constructor and used for every script, so its disconnection and
        /// abort state carries across Execute, ExecutePostCommit and ExecuteCustomScript.
        /// </summary>
        private readonly CommandExecutor commandExecutor;
        private IRawDeviceDataGenerator rawDeviceDataGenerator;

        /// <summary>
        /// This class never adds entries; it only reads them, marks them Committed and hands them
        /// to the raw data generator. Entries come from whatever fills the instance passed to the
        /// executor.
        /// </summary>
        private Dictionary<string, AttributeRepository> snapshotRepositories = new Dictionary<string, AttributeRepository>();

        /// <summary>
        /// Filled by PreprocessScripts: scripts up to and including the completion script go here,
        /// and every later script goes to commitScripts.
        /// </summary>
        private List<DeviceInteractionScript> interrogationScripts = new List<DeviceInteractionScript>();
        private List<DeviceInteractionScript> commitScripts = new List<DeviceInteractionScript>();
        /// <summary>
        /// Starts at 1 to match the counter PreprocessScripts uses for status keys, so the n-th
        /// executed script updates the key numbered n.
        /// </summary>
        private int scriptIndex = 1;

        /// <summary>
        /// Instantiates a new instance of the <see cref="Workflow"/>
        /// </summary>
        /// <param name="channel">The <see cref="IChannel"/></param>
        /// <param name="rawDeviceDataGenerator">The <see cref="IRawDeviceDataGenerator"/></param>
        /// <param name="sessionData">IImplant session data</param>
        /// <param name="appBluetoothConfig">BLE application configuration</param>
        /// <param name="proceedOnFailure">true to proceed script execution, even if the command failed</param>
        public Workflow(IChannel channel, IRawDeviceDataGenerator rawDeviceDataGenerator, ISessionData sessionData, AppBluetoothConfig appBluetoothConfig, string bleSessionConfirmationPayload, bool proceedOnFailure)
        {
            // Set before the executor is built because the executor receives SessionData in its
            // constructor.
            SessionData = sessionData;
            this.commandExecutor = new CommandExecutor(channel, this.snapshotRepositories, SessionData, appBluetoothConfig, bleSessionConfirmationPayload, proceedOnFailure);
            this.rawDeviceDataGenerator = rawDeviceDataGenerator;
        }

        /// <inheritdoc cref="IWorkflow.DimScriptsExecutionStatus"/>
        public DimScriptsExecutionStatus DimScriptsExecutionStatus { get; } = new DimScriptsExecutionStatus();

        /// <inheritdoc cref="IWorkflow.Execute(IEnumerable{DeviceInteractionScript})"/>
        public WorkflowResult Execute(IEnumerable<DeviceInteractionScript> deviceInteractionScripts)
        {
            Log.Info(LogEnum.S0125);
            this.PreprocessScripts(deviceInteractionScripts);

            // Returned unchanged when there are no interrogation scripts, so an empty input gives
            // LoadingError with a null script id and nothing is marked committed.
            WorkflowResult result = new WorkflowResult(null, WorkflowResultCode.LoadingError, null);
            foreach (DeviceInteractionScript deviceInteractionScript in this.interrogationScripts)
            {
                // Checked before each script. When a disconnect is found, that script gets a
                // Disconnected result, but its status entry stays false and the running index is
                // not advanced.
                if (this.commandExecutor.IsDisconnected)
                {
                    Log.Verify(LogEnum.S0178);
                    result = new WorkflowResult(deviceInteractionScript.Id, WorkflowResultCode.Disconnected, null);
                    break;
                }

                Log.Verify(LogEnum.S0169, deviceInteractionScript.Id);
                Log.Verify(LogEnum.S0205, deviceInteractionScript.Id, deviceInteractionScript.ContentVersion);
                List<ICommand> commands = this.CreateCommands(deviceInteractionScript);

                ExecutionResult executionResult = this.commandExecutor.Execute(commands);
                result = new WorkflowResult(deviceInteractionScript.Id, this.MapCommandFailureToWorkflowResult(executionResult), executionResult.ResponseBytes);
                // Advances the shared index, so with scripts "100", "830", "900" this call writes
                // "1-100", then "2-830"; ExecutePostCommit continues with "3-900".
                this.UpdateScriptExecutionStatus(deviceInteractionScript.Id, result.WorkflowResultCode == WorkflowResultCode.Successful);
                Log.Verify(LogEnum.S0170, result.ToString());
                
                if (result.WorkflowResultCode != WorkflowResultCode.Successful)
                {
                    // Stopping here leaves the status entries of every later script at false.
                    break;
                }
            }

            // Only reached with Successful when every interrogation script completed, because the
            // loop breaks on the first failure.
            if (result.WorkflowResultCode == WorkflowResultCode.Successful)
            {
                // Committed marks which repositories GetRawDeviceData includes when it is called
                // with includeAllSnapshots set to false.
                this.snapshotRepositories.Keys.ToList().ForEach(key =>
                {
                    this.snapshotRepositories.TryGetValue(key, out AttributeRepository repo);
                    if (repo != null)
                    {
                        repo.Committed = true;
                    }
                });
                // Post-commit entries are still false at this point, so AllScriptsCompleted stays
                // false whenever commit scripts exist and have not yet run.
                this.UpdateAllScriptsCompleted();
            }

            this.LogSnapshotRepositoryContent();
            Log.Info(LogEnum.S0127, result);

            return result;
        }

        /// <inheritdoc cref="IWorkflow.ExecuteCustomScript"/>
        public WorkflowResultCode ExecuteCustomScript(DeviceInteractionScript deviceInteractionScript)
        {
            // Runs outside the indexed status tracking; ScriptLoadingException is turned into
            // LoadingError instead of being thrown.
            return this.ExecuteScript(deviceInteractionScript);
        }

        /// <inheritdoc cref="IWorkflow.ExecutePostCommit"/>
        public WorkflowResult ExecutePostCommit()
        {
            // Starts as Successful, so an empty commit list returns Successful with a null script
            // id.
            WorkflowResult result = new WorkflowResult(null, WorkflowResultCode.Successful, null);
            foreach (DeviceInteractionScript deviceInteractionScript in this.commitScripts)
            {
                if (this.commandExecutor.IsDisconnected)
                {
                    result = new WorkflowResult(deviceInteractionScript.Id, WorkflowResultCode.Disconnected, null);
                    break;
                }
                
                Log.Verify(LogEnum.S0169, deviceInteractionScript.Id);
                Log.Verify(LogEnum.S0205, deviceInteractionScript.Id, deviceInteractionScript.ContentVersion);
                List<ICommand> commands = this.CreateCommands(deviceInteractionScript);

                ExecutionResult executionResult = this.commandExecutor.Execute(commands);
                // Unlike MapCommandFailureToWorkflowResult, every result other than Completed,
                // including Aborted, becomes UnsuccessfulCommit here.
                WorkflowResultCode resultCode = executionResult.CommandResult == CommandResult.Completed ? WorkflowResultCode.Successful : WorkflowResultCode.UnsuccessfulCommit;
                result = new WorkflowResult(deviceInteractionScript.Id, resultCode, executionResult.ResponseBytes);
                this.UpdateScriptExecutionStatus(deviceInteractionScript.Id, result.WorkflowResultCode == WorkflowResultCode.Successful);
                
                if (result.WorkflowResultCode != WorkflowResultCode.Successful)
                {
                    // Replaces UnsuccessfulCommit with Disconnected when the failure came with a
                    // lost connection.
                    if (this.commandExecutor.IsDisconnected)
                    {
                        result = new WorkflowResult(deviceInteractionScript.Id, WorkflowResultCode.Disconnected, null);
                    }

                    break;
                }

                // Cleared is set only after the cleared script has run successfully, because
                // failures break out of the loop above.
                if (deviceInteractionScript.Id.Equals(Workflow.ClearedScriptID, StringComparison.InvariantCulture))
                {
                    Log.Info(LogEnum.S0174);
                    this.Cleared = true;
                }
                
                Log.Verify(LogEnum.S0170, result.ToString());
            }

            // Runs even after a failed or disconnected break, so the status reflects the partial
            // run.
            this.UpdateAllScriptsCompleted();
            return result;
        }

        /// <inheritdoc cref="IWorkflow.DeviceInteractionScripts"/>
        public IEnumerable<DeviceInteractionScript> DeviceInteractionScripts { get; private set; }

        /// <inheritdoc cref="IWorkflow.Abort"/>
        public void Abort()
        {
            this.commandExecutor.Abort();
        }

        /// <inheritdoc cref="IWorkflow.GetRawDeviceData"/>
        public string GetRawDeviceData(bool includeAllSnapshots)
        {
            // Order matters: the record is created, session data is filled from the repositories
            // and added, and only then are snapshots appended.
            this.rawDeviceDataGenerator.CreateSessionRecord();
            this.PopulateSessionDataFromRepository();
            this.rawDeviceDataGenerator.AddSessionData(this.SessionData);
            this.snapshotRepositories.Keys.ToList().ForEach(key =>
            {
                this.snapshotRepositories.TryGetValue(key, out AttributeRepository repo);
                if (repo != null)
                {
                    // With includeAllSnapshots false, only repositories marked Committed by a
                    // fully successful Execute are included.
                    if (includeAllSnapshots || repo.Committed)
                    {
                        this.rawDeviceDataGenerator.AddSnapshot(key, repo);
                    }
                }
            });
            return this.rawDeviceDataGenerator.RawDeviceData;
        }
        
        /// <inheritdoc cref="IWorkflow.SessionData"/>
        public ISessionData SessionData { get; private set; }

        /// <inheritdoc cref="IWorkflow.HasPostCommitScripts"/>
        public bool HasPostCommitScripts => this.commitScripts.Count() > 0;

        /// <inheritdoc cref="IWorkflow.Cleared"/>
        public bool Cleared { get; private set; }

        /// <summary>
        /// A null script list, or a null script inside it, surfaces as ScriptLoadingException,
        /// which Execute does not catch.
        /// </summary>
        private void PreprocessScripts(IEnumerable<DeviceInteractionScript> deviceInteractionScripts)
        {
            try
            {
                this.DeviceInteractionScripts = deviceInteractionScripts;
                // A new dictionary per call discards the status of any earlier run. Keys have the
                // form "count-id", so a script id that appears twice still gets two entries.
                this.DimScriptsExecutionStatus.ScriptExecutionStatus = new Dictionary<string, bool>();
                this.interrogationScripts.Clear();
                this.commitScripts.Clear();
                var isCommitterScript = false;
                var count = 1;

                foreach (DeviceInteractionScript deviceInteractionScript in deviceInteractionScripts)
                {
                    // Every entry starts as false and becomes true only through
                    // UpdateScriptExecutionStatus.
                    this.DimScriptsExecutionStatus.ScriptExecutionStatus[$"{count++}-{deviceInteractionScript.Id}"] = false;

                    if (!isCommitterScript)
                    {
                        this.interrogationScripts.Add(deviceInteractionScript);
                    }
                    else
                    {
                        this.commitScripts.Add(deviceInteractionScript);
                    }

                    // Checked after the script is added, so the completion script itself ends the
                    // interrogation list. If it never appears, all scripts are interrogation
                    // scripts and HasPostCommitScripts is false.
                    if (deviceInteractionScript.Id.Equals(Workflow.ExecutionCompletedScriptID, StringComparison.InvariantCulture))
                    {
                        isCommitterScript = true;
                    }
                }
            }
            catch (Exception e) when (e is ArgumentNullException || e is NullReferenceException)
            {
                throw new ScriptLoadingException("Failed to process the DIM execution scripts", e);
            }

            // Resets the running index so it lines up again with the freshly built keys.
            this.scriptIndex = 1;
        }

        /// <summary>
        /// Any exception from CommandFactory or from reading the instructions is wrapped as
        /// ScriptLoadingException. Only ExecuteScript catches it; Execute and ExecutePostCommit let
        /// it propagate.
        /// </summary>
        private List<ICommand> CreateCommands(DeviceInteractionScript deviceInteractionScript)
        {
            try
            {
                List<ICommand> commands = new List<ICommand>();
                foreach (Instruction instruction in deviceInteractionScript.Instructions)
                {
                    ICommand command = CommandFactory.Create(instruction);
                    Log.Debug(LogEnum.S0090, command.GetType(), instruction.RequestType, instruction.Payload);

                    commands.Add(command);
                }

                return commands;
            }
            catch (Exception e)
            {
                throw new ScriptLoadingException("Failed to create command from script", e);
            }
        }

        private void UpdateScriptExecutionStatus(string id, bool result)
        {
            // Uses post-increment, so the current index forms the key and the next call uses the
            // following number.
            var scriptId = $"{this.scriptIndex++}-{id}";
            this.DimScriptsExecutionStatus.ScriptExecutionStatus[scriptId] = result;
        }

        /// <summary>
        /// An empty status dictionary leaves allScriptsCompleted true; any single false entry makes
        /// it false.
        /// </summary>
        private void UpdateAllScriptsCompleted()
        {
            bool allScriptsCompleted = true;
            foreach (bool result in this.DimScriptsExecutionStatus.ScriptExecutionStatus.Values)
            {
                if (!result)
                {
                    allScriptsCompleted = false;
                    break;
                }
            }

            this.DimScriptsExecutionStatus.AllScriptsCompleted = allScriptsCompleted;
        }

        private void LogSnapshotRepositoryContent()
        {
            foreach (string key in this.snapshotRepositories.Keys)
            {
                this.snapshotRepositories.TryGetValue(key, out AttributeRepository repo);
            }
        }

        /// <summary>
        /// Returns the first non-null value found while iterating the Dictionary, whose order the
        /// type does not define. Returns string.Empty, never null, when no repository holds the
        /// attribute.
        /// </summary>
        private string FindAttributeValue(ushort objectId, byte attributeId)
        {
            foreach (KeyValuePair<string, AttributeRepository> repo in this.snapshotRepositories)
            {
                var attribute = repo.Value.Get(objectId, attributeId);
                if (attribute != null && attribute.Value != null)
                {
                    return attribute.Value.AsHexString(string.Empty);
                }
            }

            return string.Empty;
        }

        private void PopulateSessionDataFromRepository()
        {
            // Spinel
            if (ServiceUtil.Get<IDevice>().ImplantableDeviceType == ImplantableDeviceType.ProclaimSpinal_Active_Tissue_Stimulator)
            {
                var firmwareVersion = this.FindAttributeValue(1, 6);
                // Keeps the first six characters when the text is at least six long, otherwise the
                // whole text, then prefixes "00". For example, "0A1B2C3D" becomes "000A1B2C", and
                // an empty result becomes "00".
                this.SessionData.SoftwareVersion = "00" + (firmwareVersion != null && firmwareVersion.Length >= 6 ? firmwareVersion.Substring(0, 6) : firmwareVersion);
            }

            // Application Mode 
            var applicationMode = this.FindAttributeValue(1, 2);
            // Any other value, including the empty string returned when the attribute is missing,
            // leaves ApplicationMode unchanged.
            switch (applicationMode)
            {
                case "00":
                    {
                        SessionData.ApplicationMode = "SERVICEAP";
                        break;
                    }

                case "01":
                    {
                        SessionData.ApplicationMode = "ROM_THERAPY_STANDALONE";
                        break;
                    }

                case "02":
                    {
                        SessionData.ApplicationMode = "RAM_THERAPY_APP";
                        break;
                    }

                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Neither updates the status dictionary nor advances the running index.
        /// </summary>
        private WorkflowResultCode ExecuteScript(DeviceInteractionScript deviceInteractionScript)
        {
            if (this.commandExecutor.IsDisconnected)
            {
                Log.Verify(LogEnum.S0178);
                return WorkflowResultCode.Disconnected;
            }

            try
            {
                List<ICommand> commands = this.CreateCommands(deviceInteractionScript);
                ExecutionResult results = this.commandExecutor.Execute(commands);
                return this.MapCommandFailureToWorkflowResult(results);
            }
            catch (ScriptLoadingException)
            {
                return WorkflowResultCode.LoadingError;
            }
        }

        /// <summary>
        /// Used by Execute and ExecuteScript. Both Bluetooth-off and interrupted-connection
        /// failures count as Disconnected.
        /// </summary>
        private WorkflowResultCode MapCommandFailureToWorkflowResult(ExecutionResult executionResult)
        {
            switch (executionResult.CommandResult)
            {
                case CommandResult.Completed:
                    return WorkflowResultCode.Successful;

                case CommandResult.Aborted:
                    return WorkflowResultCode.Aborted;

                case CommandResult.FailedBleSessionChanged:
                case CommandResult.FailedBleSessionConfirmationError:
                    return WorkflowResultCode.BleSessionConfirmationError;

                case CommandResult.FailedBluetoothOff:
                case CommandResult.FailedConnectionInterrupted:
                    return WorkflowResultCode.Disconnected;

                case CommandResult.Failed:
                    return WorkflowResultCode.FailedCommand;

                case CommandResult.FailedNoRetry:
                    return WorkflowResultCode.FailedNoRetry;

                // Any other CommandResult value becomes Disconnected if the executor reports a
                // lost connection, and ExecutionError otherwise.
                default:
                    if (this.commandExecutor.IsDisconnected)
                    {
                        return WorkflowResultCode.Disconnected;
                    }

                    return WorkflowResultCode.ExecutionError;
            }
        }
    }
}
