/*
 * Runs a list of workflow commands over a socket. It builds framed requests with a rolling
 * sequence number, retries writes, and decodes replies into an attribute repository that later
 * commands read. Execute subscribes to socket reconnect and disconnect events, then calls
 * PerformExecute, which sends each command through ExecuteCommand. Standard commands are either
 * buffered into a batch or encoded and sent by ExecuteEncodedCommand. That retry loop waits out
 * reconnects on a monitor that the event handlers and Abort pulse, can re-check the session value
 * and the last executed command after a reconnect, and reassembles replies that arrive in
 * segments. Failure-handling commands change how later failures are treated and can make Execute
 * rerun the whole list.
 */
using Cytebex.Core.Event;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Shared.Workflow.Communication;
using Cytebex.Platform.IMD.Workflow.Commands;
using Cytebex.Platform.IMD.Workflow.Communication;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using Cytebex.Platform.IMD.Workflow.SessionRecord;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using static Cytebex.Core.Logging.LogEnum;

namespace Cytebex.Platform.IMD.Workflow.Execution
{
    /// <summary>
    /// State lives in fields shared by all methods. This includes the sequence number, the captured
    /// session value and the attribute repository, which carry over from one Execute call to the
    /// next.
    /// </summary>
    public class CommandExecutor
    {
        private readonly ISocket socket;
        /// <summary>
        /// Dictionary supplied by the caller. CreateSnapshot puts a fresh repository under each
        /// snapshot identifier, and ProcessResponse copies later attribute values into the current
        /// one.
        /// </summary>
        private readonly Dictionary<string, AttributeRepository> snapshotRepositories;
        private readonly ISessionData sessionData;
        /// <summary>
        /// Collects every attribute value that ProcessResponse decodes. Dynamic commands, the clock
        /// and session-confirmation branches and the last-command check all read back from it.
        /// </summary>
        private readonly AttributeRepository attributeRepository = new AttributeRepository();
        /// <summary>
        /// Monitor object. ExecuteEncodedCommand waits on it during a reconnect, and NotifyLock
        /// pulses it from Abort and the socket event handlers.
        /// </summary>
        private readonly object telemetryLock = new object();
        /// <summary>
        /// Built only when a confirmation payload is supplied; while it is null, no session
        /// confirmation happens anywhere.
        /// </summary>
        private readonly GetBleSessionConfirmationAttributeCmd getBleSessionConfirmationAttributeCmd;
        private readonly int maxCommandRetries;
        private readonly int commandRetryDelay;
        private readonly int initialReadTimeout;
        private readonly int reconnectTimeout;
        /// <summary>
        /// Set by Abort and polled before each command and each write attempt. It is volatile so
        /// the executing loop sees a write made on another thread without taking the lock.
        /// </summary>
        private volatile bool abortRequested;
        private IEvent eventService;
        private IRecipient<SocketReconnectingEvent> socketReconnectingEventRecipient;
        private IRecipient<SocketReconnectedEvent> socketReconnectedEventRecipient;
        private IRecipient<SocketDisconnectedEvent> socketDisconnectedEventRecipient;
        private BatchedCmdData batchedCmdData;
        private string currentSnapshotIdentifier;
        private byte[] bleSessionConfirmationValue;
        /// <summary>
        /// Added to reconnectTimeout when waiting for a reconnect. For example, a configured 10000
        /// ms gives Monitor.Wait 15000 ms before the command fails as interrupted.
        /// </summary>
        private const int ReconnectTimeoutBufferMs = 5000;
        /// <summary>
        /// Script restart budget. UpdateFailureHandling sets maxRetryCount from the command's
        /// argument, and CanRetryScript counts restarts in scriptRetryCount against it.
        /// </summary>
        private int maxRetryCount;
        private int scriptRetryCount;
        /// <summary>
        /// Stamped into each request header. It runs from 0 to 127 and wraps in
        /// IncrementSequenceNumber, and an OutOfSequence reply overwrites it.
        /// </summary>
        private byte sequenceNumber;
        private bool proceedOnFailure;
        /// <summary>
        /// PerformExecute, ExecuteDynamicCommand and ExecuteEncodedCommand read this with the
        /// indexer, which throws for a missing key. Execute therefore seeds both events with
        /// Default before every pass.
        /// </summary>
        private Dictionary<FailureEvent, FailureAction> failureHandling = new();
        /// <summary>
        /// True only while the nested query in WasLastCommandExecutedByFw runs, so a command
        /// collision in that query ends its retry loop at once.
        /// </summary>
        private bool checkingLastCommandExecution;
        /// <summary>
        /// Null when no segmented read is in progress. The first element keeps the whole reply with
        /// its header, while later ones hold only attribute data, so the summed lengths can be
        /// compared with the length decoded from the first.
        /// </summary>
        private List<byte[]> segments;

        /// <summary>
        /// True for a request of two or more bytes that starts with 0x64. Only such requests get
        /// the pending/collision handling and the post-reconnect last-command check.
        /// </summary>
        private bool IsExecuteCommand(byte[] request)
        {
            return request != null && request.Length > 1 && request[0] == 0x64;
        }

        /// <summary>
        /// Copies retry count, retry delay, read timeout and reconnect timeout from the config. It
        /// also creates the three event recipients once; they are subscribed only while Execute
        /// runs.
        /// </summary>
        public CommandExecutor(IChannel channel, Dictionary<string, AttributeRepository> snapshotRepositories, ISessionData sessionData, AppBluetoothConfig appBluetoothConfig, string bleSessionConfirmationPayload, bool proceedOnFailure)
        {
            this.snapshotRepositories = snapshotRepositories;
            this.sessionData = sessionData;
            maxCommandRetries = appBluetoothConfig.MaxCommandRetries;
            commandRetryDelay = appBluetoothConfig.CommandRetryDelay;
            initialReadTimeout = appBluetoothConfig.DefaultReadTimeout;
            reconnectTimeout = appBluetoothConfig.ReconnectTimeout;
            this.proceedOnFailure = proceedOnFailure;

            if (!string.IsNullOrEmpty(bleSessionConfirmationPayload))
            {
                // The confirmation payload arrives Base64 encoded and becomes the body of a
                // request of type 0x60. The captured value stays null until that command first
                // succeeds.
                var payload = bleSessionConfirmationPayload.Base64Decode();
                getBleSessionConfirmationAttributeCmd = new GetBleSessionConfirmationAttributeCmd(0x60, payload);
            }

            socket = channel.Socket;
            eventService = ServiceUtil.Get<IEvent>();
            socketReconnectingEventRecipient = new EventRecipient<SocketReconnectingEvent>(OnReconnecting);
            socketReconnectedEventRecipient = new EventRecipient<SocketReconnectedEvent>(OnReconnected);
            socketDisconnectedEventRecipient = new EventRecipient<SocketDisconnectedEvent>(OnDisconnected);
        }

        /// <summary>
        /// Subscriptions are made here and removed in the finally block, so the handlers pulse the
        /// monitor only while commands run, even if a command throws.
        /// </summary>
        public ExecutionResult Execute(List<ICommand> commands)
        {
            ExecutionResult executionResult = new ExecutionResult(CommandResult.CommunicationFailure);

            try
            {
                eventService.Subscribe(socketReconnectingEventRecipient);
                eventService.Subscribe(socketReconnectedEventRecipient);
                eventService.Subscribe(socketDisconnectedEventRecipient);

                bool isScriptRetry = false;

                do
                {
                    // Both actions go back to Default on each pass. A restarted run therefore
                    // starts with default failure handling until the script sets it again.
                    failureHandling[FailureEvent.DimFailure] = FailureAction.Default;
                    failureHandling[FailureEvent.TelemFailure] = FailureAction.Default;
                    executionResult = PerformExecute(commands, isScriptRetry);

                    if (executionResult.CommandResult == CommandResult.RestartScript)
                    {
                        isScriptRetry = true;
                    }
                } while (executionResult.CommandResult == CommandResult.RestartScript && CanRetryScript());

                // Once restarts are used up, the last RestartScript is reported as a connection
                // interruption and its response bytes are kept. For example, with a restart
                // argument of 2, the third RestartScript makes CanRetryScript return false and
                // ends up here.
                if (executionResult.CommandResult == CommandResult.RestartScript)
                {
                    executionResult = new ExecutionResult(CommandResult.FailedConnectionInterrupted, executionResult.ResponseBytes);
                }
            }
            finally
            {
                eventService.Unsubscribe(socketReconnectingEventRecipient);
                eventService.Unsubscribe(socketReconnectedEventRecipient);
                eventService.Unsubscribe(socketDisconnectedEventRecipient);
            }

            return executionResult;
        }

        /// <summary>
        /// Sets the flag before pulsing, so a thread woken from the reconnect wait sees the abort.
        /// Nothing already written is cancelled; the loops stop at their next check.
        /// </summary>
        public void Abort()
        {
            Log.Info(LogEnum.S0128);
            abortRequested = true;
            NotifyLock();
        }

        public bool IsDisconnected
        {
            get
            {
                return socket.IsDisconnected;
            }
        }
        /// <summary>
        /// Executes the commands once; script restarts are handled by Execute.
        /// </summary>
        private ExecutionResult PerformExecute(List<ICommand> commands, bool isScriptRetry = false)
        {
            // Starts as Completed, so an empty list reports success. Afterwards it holds the last
            // command's result or the failure that stopped the loop.
            ExecutionResult executionResult = new ExecutionResult(CommandResult.Completed);

            // Until a session value is captured, the confirmation query goes first. Insert changes
            // the caller's list itself, so the command remains in that list for later passes.
            if (getBleSessionConfirmationAttributeCmd != null && bleSessionConfirmationValue == null)
            {
                commands.Insert(0, getBleSessionConfirmationAttributeCmd);
            }

            foreach (ICommand command in commands)
            {
                // Abort and disconnection are checked before each command, so no further command
                // starts once either is seen.
                if (abortRequested)
                {
                    Log.Info(LogEnum.S0103);
                    return new ExecutionResult(CommandResult.Aborted);
                }

                if (socket.IsDisconnected)
                {
                    Log.Error(LogEnum.S0142);
                    return new ExecutionResult(CommandResult.CommunicationFailure);
                }

                executionResult = ExecuteCommand(command, isScriptRetry);

                // A failure stops the list unless proceedOnFailure is set, the command allows
                // FailedUndefined, or DimFailure is IgnoreAndProceed. When the list continues, the
                // failure is replaced with Completed so it does not become the list's result.
                if (executionResult.CommandResult != CommandResult.Completed)
                {
                    if (!proceedOnFailure && !AllowUndefined(command, executionResult.CommandResult) && failureHandling[FailureEvent.DimFailure] != FailureAction.IgnoreAndProceed)
                    {
                        break;
                    }

                    executionResult = new ExecutionResult(CommandResult.Completed);
                }
            }

            return executionResult;
        }

        private ExecutionResult ExecuteCommand(ICommand command, bool isScriptRetry)
        {
            // Defaults to CommunicationFailure, which is what any unmatched command type returns.
            // The clock and session-confirmation checks come before the StandardCmd check because
            // those commands are passed to ExecuteStandardCommand and would otherwise be taken by
            // that branch.
            ExecutionResult executionResult = new ExecutionResult(CommandResult.CommunicationFailure);

            if (command is DynamicCmd)
            {
                var dynamicCmd = command as DynamicCmd;

                executionResult = ExecuteDynamicCommand(dynamicCmd);
            }
            else if (command is GetClockAttributeCmd)
            {
                GetClockAttributeCmd getClockAttributeCmd = command as GetClockAttributeCmd;
                
                executionResult = ExecuteStandardCommand(getClockAttributeCmd);
                
                if (executionResult.CommandResult == CommandResult.Completed)
                {
                    // Reads the value the reply just stored under ids 2 and 1. It records the
                    // local UTC time alongside the decoded device clock, formatted with the
                    // invariant culture.
                    var rtcAttribute = attributeRepository.Get(2, 1);
                    var timestamp = DateTimeOffset.UtcNow;

                    sessionData.DateTime = timestamp;
                    sessionData.RealtimeClock = DecodingProtocol.DecodeRealtimeClockAttribute(rtcAttribute.Value).ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (command is GetBleSessionConfirmationAttributeCmd)
            {
                GetBleSessionConfirmationAttributeCmd getBleSessionConfirmationAttributeCmd = command as GetBleSessionConfirmationAttributeCmd;

                executionResult = ExecuteStandardCommand(getBleSessionConfirmationAttributeCmd);

                if (executionResult.CommandResult == CommandResult.Completed)
                {
                    // Stores the captured value. From then on PerformExecute stops inserting the
                    // query, and reconnects compare against this value.
                    var bleSessionConfirmationAttribute = attributeRepository.Get(getBleSessionConfirmationAttributeCmd.ObjectId, getBleSessionConfirmationAttributeCmd.AttributeId);

                    bleSessionConfirmationValue = bleSessionConfirmationAttribute.Value;
                    Log.Info(LogEnum.C0721, bleSessionConfirmationValue.AsHexString(" "));
                }
            }
            else if (command is StandardCmd)
            {
                StandardCmd standardCmd = command as StandardCmd;

                executionResult = ExecuteStandardCommand(standardCmd);
            }
            else if (command is StartBatchCmd)
            {
                executionResult = StartBatch();
            }
            else if (command is CommitBatchCmd)
            {
                executionResult = CommitBatch();
            }
            else if (command is SessionRecordDataSetNameCmd)
            {
                SessionRecordDataSetNameCmd sessionRecordDataSetNameCmd = command as SessionRecordDataSetNameCmd;

                executionResult = CreateSnapshot(sessionRecordDataSetNameCmd);
            }
            else if (command is WorkflowSuccessCmd)
            {
                Log.Info(LogEnum.S0131);
                // Returns directly, skipping the result log at the end of the method.
                return new ExecutionResult(CommandResult.Completed);
            }
            else if (command is CommentCmd)
            {
                executionResult = new ExecutionResult(CommandResult.Completed);
            }
            else if (command is FailureHandlingCmd failureHandlingCmd)
            {
                // Changes the failure action for later commands and may set the script restart
                // budget.
                executionResult = UpdateFailureHandling(failureHandlingCmd, isScriptRetry);
            }

            Log.Verify(LogEnum.S0168, executionResult.CommandResult.ToString());
            return executionResult;
        }

        private ExecutionResult ExecuteDynamicCommand(DynamicCmd dynamicCmd)
        {
            // The dynamic command builds its concrete commands from values already in
            // attributeRepository, so it depends on earlier commands having read them.
            dynamicCmd.CreateCommands(attributeRepository);

            // With no generated commands the result is Completed. Otherwise it starts as
            // CommunicationFailure and becomes the last executed command's result.
            ExecutionResult returnValue = dynamicCmd.Commands.Count() > 0 ? new ExecutionResult(CommandResult.CommunicationFailure) : new ExecutionResult(CommandResult.Completed);
            // When this flag or proceedOnFailure is set, a failing generated command does not stop
            // the rest, but its failure is still returned if it is the last one.
            bool ignoreAndProceed = failureHandling[FailureEvent.DimFailure] == FailureAction.IgnoreAndProceed;

            foreach (StandardCmd command in dynamicCmd.Commands)
            {
                if (abortRequested)
                {
                    Log.Info(LogEnum.S0103);
                    return new ExecutionResult(CommandResult.Aborted);
                }

                if (socket.IsDisconnected)
                {
                    Log.Error(LogEnum.S0142);
                    return new ExecutionResult(CommandResult.CommunicationFailure);
                }

                returnValue = ExecuteStandardCommand(command);

                if (returnValue.CommandResult != CommandResult.Completed && !proceedOnFailure && !ignoreAndProceed)
                {
                    break;
                }
            }

            return returnValue;
        }

        private ExecutionResult ExecuteStandardCommand(StandardCmd command)
        {
            var returnValue = new ExecutionResult(CommandResult.Completed);

            // While a batch is open nothing is sent: the payload is appended to the batch and
            // Completed is returned.
            if (batchedCmdData != null)
            {
                // The first batched command fixes the batch's request type. A later command with a
                // different type throws, because CommitBatch sends the whole batch as one request
                // with one type.
                if (!batchedCmdData.RequestType.HasValue)
                {
                    batchedCmdData.RequestType = command.RequestType;

                    Log.Info(LogEnum.S0133, batchedCmdData.RequestType?.AsHexString());
                }
                else
                {
                    if (command.RequestType != (int)batchedCmdData.RequestType)
                    {
                        throw new WorkflowExecutionException($"Cannot mix batch request types. Batch Request Type={batchedCmdData.RequestType} Command Request Type={command.RequestType}");
                    }
                }

                Log.Debug(LogEnum.S0106, command.Payload.AsHexString(" "));

                batchedCmdData.AddToPayload(command.Payload);

                Log.Debug(LogEnum.S0107, batchedCmdData.Payload.AsHexString(" "));
            }
            else
            {
                // The header carries the current sequence number; the payload is then appended to
                // it to form the full frame.
                var commandList = CreateProtocolHeader(command.RequestType, command.Payload);
                commandList.AddRange(command.Payload);

                bool confirmBleSession = getBleSessionConfirmationAttributeCmd != null;
                int retryCount = maxCommandRetries;

                // The confirmation query never triggers a confirmation itself.
                // ConfirmBleSessionUnchanged sends it through this method during a reconnect and
                // would otherwise recurse.
                if (command is GetBleSessionConfirmationAttributeCmd)
                {
                    confirmBleSession = false;
                }

                // A zero timeout is replaced with the configured default. The value is written
                // back onto the command, so later runs of the same command reuse it.
                if (command.ReadTimeout == 0)
                {
                    command.ReadTimeout = initialReadTimeout;
                }

                returnValue = ExecuteEncodedCommand(commandList.ToArray(), confirmBleSession, retryCount, command.ReadTimeout, command.HeaderLabel, command.AbortLastCmdOnFailure, command.SegmentableCommand, command.ShouldCheckLastCmdOnFailure);
            }

            return returnValue;
        }

        /// <summary>
        /// Sends one encoded frame and reads its reply, looping up to retryCount + 1 times; for
        /// example, a retryCount of 3 allows four attempts. Pending replies and successful segment
        /// steps step the counter back so they don't use up attempts. The frame array is changed in
        /// place whenever its sequence number is rewritten.
        /// </summary>
        private ExecutionResult ExecuteEncodedCommand(
            byte[] commandBytes,
            bool confirmBleSession,
            int retryCount,
            int readTimeout,
            string? headerLabel = null,
            bool abortLastCommandOnFailure = false,
            bool segmentableCommand = false,
            bool shouldCheckLastCommandOnFailure = false)
        {
            CommandResult commandResult = CommandResult.CommunicationFailure;

            int commandRetryCount = 0;
            bool isPending = false;
            ReadResult readResult = null;

            if (segmentableCommand)
            {
                Log.Info(LogEnum.C0972);
            }

            while (commandRetryCount <= retryCount)
            {
                // Reset on each pass so a result or reply from the previous attempt is never
                // reported.
                commandResult = CommandResult.CommunicationFailure;
                readResult = null;

                if (abortRequested)
                {
                    Log.Info(LogEnum.S0103);
                    return new ExecutionResult(CommandResult.Aborted, readResult?.Data);
                }

                // If a reconnect is under way, the loop waits on the monitor until an event
                // handler or Abort pulses it. The state is checked again inside the lock, so no
                // wait starts if the reconnect has just finished.
                if (socket.IsReconnecting)
                {
                    lock (telemetryLock)
                    {
                        Log.Info(LogEnum.S0129);

                        // Monitor.Wait returns false when the timeout passes without a pulse, and
                        // the command then fails as interrupted.
                        if (socket.IsReconnecting && !Monitor.Wait(telemetryLock, reconnectTimeout + ReconnectTimeoutBufferMs))
                        {
                            Log.Error(LogEnum.S0141);
                            return new ExecutionResult(CommandResult.FailedConnectionInterrupted, readResult?.Data);
                        }

                        if (abortRequested)
                        {
                            Log.Info(LogEnum.S0103);
                            return new ExecutionResult(CommandResult.Aborted, readResult?.Data);
                        }

                        // After a successful reconnect the loop pauses two seconds. It then runs
                        // the checks that matter after a dropped link: script restart,
                        // last-command check and session confirmation.
                        if (!socket.IsDisconnected)
                        {
                            Log.Info(LogEnum.S0130);

                            Thread.Sleep(TimeSpan.FromSeconds(2));

                            // Script failure handling is set after reconnect, after a scripted failure, so lets check it here.
                            if (failureHandling[FailureEvent.TelemFailure] == FailureAction.RestartScript)
                            {
                                // The attempt is not retried here; Execute reruns the whole
                                // command list instead.
                                return new ExecutionResult(CommandResult.RestartScript, readResult?.Data);
                            }

                            // For an execute request, the loop asks whether the last request
                            // already ran before resending it. Executed ends the loop as
                            // Completed, NotExecuted resends, Pending switches to reading without
                            // writing, and Unknown fails the command.
                            if (shouldCheckLastCommandOnFailure && IsExecuteCommand(commandBytes))
                            {
                                var lastCommandResult = WasLastCommandExecutedByFw(commandBytes);

                                if (lastCommandResult == LastCommandResult.Executed)
                                {
                                    Log.Info(LogEnum.P0300);
                                    commandResult = CommandResult.Completed;
                                    break;
                                }
                                else if (lastCommandResult == LastCommandResult.NotExecuted)
                                {
                                    Log.Info(LogEnum.P0301);
                                    isPending = false;
                                }
                                else if (lastCommandResult == LastCommandResult.Pending)
                                {
                                    Log.Info(LogEnum.P0302);
                                    isPending = true;
                                }
                                else
                                {
                                    Log.Error(LogEnum.P0303);
                                    commandResult = CommandResult.Failed;
                                    break;
                                }
                            }

                            // Runs only once a value has been captured. The query is sent again,
                            // and a mismatch, an error or a new interruption ends the command with
                            // the matching failure result.
                            if (confirmBleSession && bleSessionConfirmationValue != null)
                            {
                                switch (ConfirmBleSessionUnchanged())
                                {
                                    case BleSessionConfirmationResult.Success:
                                        break;
                                    case BleSessionConfirmationResult.Failed:
                                        return new ExecutionResult(CommandResult.FailedBleSessionChanged, readResult?.Data);
                                    case BleSessionConfirmationResult.Error:
                                        return new ExecutionResult(CommandResult.FailedBleSessionConfirmationError, readResult?.Data);
                                    case BleSessionConfirmationResult.ConnectionInterupted:
                                        return new ExecutionResult(CommandResult.FailedConnectionInterrupted, readResult?.Data);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Plain retry: wait the configured delay before every attempt after the first,
                    // except while pending, when only a read follows.
                    if (commandRetryCount > 0 && !isPending)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(commandRetryDelay));
                    }
                }

                if (socket.IsDisconnected)
                {
                    Log.Error(LogEnum.S0142);
                    return new ExecutionResult(CommandResult.CommunicationFailure, readResult?.Data);
                }

                // On the 2nd+ run through the retry loop, before we try to write again, increment the sequence number
                if (commandRetryCount > 0 && !isPending)
                {
                    // Stamps the current counter into the frame. The counter was advanced after
                    // the previous write, so each retry goes out with a new number.
                    Log.Info(LogEnum.S0176, commandRetryCount);
                    UpdateSequenceNumber(commandBytes);
                }

                // Captures the number this attempt's frame carries, before IncrementSequenceNumber
                // runs, so AbortLastCommand can name it.
                byte sequenceNumber = this.sequenceNumber;

                try
                {
                    // While pending, the earlier write is still outstanding, so nothing is written
                    // and the next reply is read for it.
                    if (!isPending)
                    {
                        Log.Debug(LogEnum.S0108, commandBytes.AsHexString(" "));

                        socket.Write(commandBytes);

                        IncrementSequenceNumber();
                    }
                    else
                    {
                        Log.Debug(LogEnum.P0298);
                    }

                    readResult = socket.Read(readTimeout);

                    Log.Debug(LogEnum.S0109, readResult.Data?.AsHexString(" "));

                    // A reply counts only when the read succeeded and returned data. Once segments
                    // are being collected, only the status byte is decoded, because a partial
                    // reply cannot be parsed as a full response.
                    if (readResult != null && readResult.ReadResultCode == ReadResultCode.Successful && readResult.Data.Length != 0)
                    {
                        if (!segmentableCommand || segments == null)
                        {
                            commandResult = ProcessResponse(readResult.Data, headerLabel);
                        }
                        else
                        {
                            commandResult = GetCommandResult(readResult.Data);
                        }
                    }
                    else
                    {
                        Log.Error(LogEnum.S0109, readResult.Data?.AsHexString(" "));
                    }
                }
                catch (BluetoothOffException)
                {
                    // Bluetooth being off is kept as its own result, which ends the loop without a
                    // retry. Any other exception leaves CommunicationFailure, which is retried.
                    commandResult = CommandResult.FailedBluetoothOff;
                }
                catch (Exception ex)
                {
                    Log.Exception("Command failed due to exception", ex);
                }

                if (commandResult != CommandResult.Completed && readResult != null && readResult.Data != null)
                {
                    Log.Info(LogEnum.S0109, readResult.Data.AsHexString(" "));
                }

                Log.Info(LogEnum.S0134, commandResult);

                // A Completed reply ends the loop. If segments were being collected, this reply is
                // the last segment, and the result becomes the outcome of reassembly.
                if (commandResult == CommandResult.Completed)
                {
                    if (segmentableCommand && segments != null)
                    {
                        commandResult = SegmentedResponseCompleted(readResult);
                    }

                    break;
                }
                else if (commandResult == CommandResult.Failed && failureHandling[FailureEvent.DimFailure] == FailureAction.IgnoreAndProceed)
                {
                    Log.Error(LogEnum.P0365, commandResult);
                    break;
                }
                else if (commandResult == CommandResult.Failed && failureHandling[FailureEvent.DimFailure] == FailureAction.TerminateNoRetry)
                {
                    Log.Error(LogEnum.P0432, commandResult);
                    commandResult = CommandResult.FailedNoRetry;
                    break;
                }
                else if (commandResult == CommandResult.FailedUndefined || commandResult == CommandResult.FailedBluetoothOff)
                {
                    break;
                }
                else if (commandResult == CommandResult.OutOfSequence)
                {
                    // The reply's sequence byte sits after its length bytes, as in a request.
                    // Adopting it means the next attempt's UpdateSequenceNumber stamps that value
                    // into the frame.
                    var length = DecodingProtocol.DecodeLength(readResult.Data, 1);
                    var responseSequenceNumber = readResult.Data[1 + length.NumberOfBytesInLength];

                    this.sequenceNumber = responseSequenceNumber;

                    Log.Info(LogEnum.S0177, responseSequenceNumber.AsHexString());
                }
                else
                {
                    // Pending, or a collision on an execute request, means waiting. The counter is
                    // stepped back so this attempt is free, the socket waits for the pending
                    // reply, and the next pass reads without writing.
                    if (IsExecuteCommand(commandBytes) && (commandResult == CommandResult.Pending || commandResult == CommandResult.FailedCommandCollision))
                    {
                        isPending = true;
                        commandRetryCount--;
                        socket.WaitForPendingResponse();
                    }
                    else if (checkingLastCommandExecution && commandResult == CommandResult.FailedCommandCollision)
                    {
                        break;
                    }
                    else if (segmentableCommand && readResult != null)
                    {
                        // A segmentable command that got a non-final reply stores it as a segment
                        // and sends an offset update. On success the counter is stepped back and
                        // the frame re-stamped, because the update sent its own frame and used a
                        // sequence number.
                        ExecutionResult retryResult = RetryWithSegmentation(readResult);
                        commandResult = retryResult.CommandResult;

                        if (commandResult == CommandResult.Completed)
                        {
                            commandRetryCount--;
                            UpdateSequenceNumber(commandBytes);
                        }
                        else
                        {
                            // On failure the collected segments are cleared and retrying stops.
                            RetryWithSegmentationFailed();
                            break;
                        }
                    }
                    else if (abortLastCommandOnFailure)
                    {
                        // When the read itself failed and the link is still up, the loop requests
                        // an abort of the attempt with the captured sequenceNumber before trying
                        // again.
                        if (readResult == null || readResult.ReadResultCode != ReadResultCode.Successful)
                        {
                            if (!socket.IsReconnecting && !socket.IsDisconnected)
                            {
                                AbortLastCommand(sequenceNumber);
                            }
                        }
                    }
                }

                commandRetryCount++;
            }

            if (segmentableCommand && commandResult != CommandResult.Completed)
            {
                // Any unsuccessful segmented command drops its partial data and sends an offset
                // update of 0.
                segments = null;
                
                Log.Info(LogEnum.C0973);

                StandardCmd segmentationOffsetUpdateCommand = CreateSegmentationOffsetUpdateCommand(0);
                ExecutionResult segmentationOffsetUpdateResult = ExecuteCommand(segmentationOffsetUpdateCommand, false);
                Log.Info(LogEnum.C0968, segmentationOffsetUpdateResult.CommandResult);
            }

            // Returns the last reply bytes, or null when no reply was read.
            return new ExecutionResult(commandResult, readResult?.Data);
        }

        /// <summary>
        /// Called on a non-final reply to a segmentable command. A status other than Completed
        /// stops segmentation. Otherwise the reply becomes the next segment, and an offset update
        /// carrying the count of 4-byte units collected so far is sent.
        /// </summary>
        private ExecutionResult RetryWithSegmentation(ReadResult readResult)
        {
            CommandResult commandResult = GetCommandResult(readResult.Data);

            if (commandResult == CommandResult.Completed)
            {
                Log.Info(LogEnum.C0957);
            }
            else
            {
                Log.Info(LogEnum.C0958);
                
                segments = null;
                return new ExecutionResult(commandResult, readResult.Data);
            }

            if (segments == null)
            {
                segments = new List<byte[]>();
            }

            int attributeDataStartIndex = GetAttributeDataStartIndex(readResult.Data);
            // Attribute data is counted in 4-byte units, and bytes past the last whole unit are
            // dropped. Example: 23 bytes with data starting at 10 leave 13 data bytes; 13 % 4 = 1,
            // so a 22-byte segment is kept.
            int numSegmentationErrorAttributeBytes = (readResult.Data.Length - attributeDataStartIndex) % 4;
            byte[] segment = readResult.Data;

            // Cut off any partial segmentation error attribute bytes from the end of the data
            if (numSegmentationErrorAttributeBytes != 0)
            {
                segment = new byte[readResult.Data.Length - numSegmentationErrorAttributeBytes];
                Array.Copy(readResult.Data, 0, segment, 0, segment.Length);

                Log.Info(LogEnum.C0959, numSegmentationErrorAttributeBytes, segment.Length);
            }

            AppendSegment(segment, attributeDataStartIndex);
            
            byte[] firstSegment = segments.FirstOrDefault();
            int allSegmentsLength = GetLengthOfAllSegments();
            int firstSegmentAttributeDataStartIndex = GetAttributeDataStartIndex(firstSegment);
            // The first segment still has its header and later ones don't, so subtracting the
            // first segment's data start leaves data bytes only. Example: a first segment of 22
            // bytes starting at 10 gives (22 - 10) / 4 = 3.
            int segmentOffset = (allSegmentsLength - firstSegmentAttributeDataStartIndex) / 4;
            StandardCmd segmentationOffsetUpdateCommand = CreateSegmentationOffsetUpdateCommand(segmentOffset);

            Log.Info(LogEnum.C0960, segmentOffset);

            // Sent through ExecuteStandardCommand, which uses and advances the shared sequence
            // number.
            ExecutionResult segmentationOffsetUpdateResult = ExecuteStandardCommand(segmentationOffsetUpdateCommand);

            if (segmentationOffsetUpdateResult.CommandResult != CommandResult.Completed)
            {
                Log.Error(LogEnum.C0961);
                segments = null;
            }

            return segmentationOffsetUpdateResult;
        }

        private void RetryWithSegmentationFailed()
        {
            Log.Error(LogEnum.C0962);
            segments = null;
        }

        /// <summary>
        /// Handles the final reply. It appends the reply, checks the total against the length in
        /// the first segment's header, rebuilds one response for ProcessResponse, then always
        /// resets the offset to 0. The result is Failed if either the reassembly or the reset
        /// fails.
        /// </summary>
        private CommandResult SegmentedResponseCompleted(ReadResult readResult)
        {
            int attributeDataSegmentStartIndex = GetAttributeDataStartIndex(readResult.Data);

            AppendSegment(readResult.Data, attributeDataSegmentStartIndex);
            
            DimLength rawAttributeValueLength = DecodingProtocol.DecodeLength(segments.FirstOrDefault(), 1);
            // Full length is the type byte, the length bytes and the encoded length. Example: one
            // length byte holding 40 gives 1 + 1 + 40 = 42, which must equal the sum of all
            // segment lengths.
            long rawAttributeDataLength = 1 + rawAttributeValueLength.NumberOfBytesInLength + rawAttributeValueLength.Length;
            int allSegmentBytesCollectedLength = GetLengthOfAllSegments();

            CommandResult commandResult;

            if (allSegmentBytesCollectedLength == rawAttributeDataLength)
            {
                Log.Info(LogEnum.C0963);

                // Build the full response
                byte[] completedData = new byte[rawAttributeDataLength];
                int appendedSegmentLength = 0;

                segments.ForEach(segment =>
                {
                    // Copy the complete response data from each segment into one array.
                    Array.Copy(segment, 0, completedData, appendedSegmentLength, segment.Length);
                    // Segments are copied in order with the header-bearing first one at the start,
                    // so the result is laid out as one unsegmented response.
                    appendedSegmentLength += segment.Length;
                });

                Log.Debug(LogEnum.C0964, completedData.AsHexString(" "));

                // No headerLabel is passed, so a reassembled reply never fills a session data
                // property.
                commandResult = ProcessResponse(completedData);

                Log.Info(LogEnum.C0965, commandResult);
            }
            else
            {
                Log.Error(LogEnum.C0966, rawAttributeDataLength, allSegmentBytesCollectedLength);

                commandResult = CommandResult.Failed;
            }

            // Segments are cleared whether or not the lengths matched.
            segments = null;

            StandardCmd segmentationOffsetUpdateCommand = CreateSegmentationOffsetUpdateCommand(0);

            Log.Info(LogEnum.C0967);

            ExecutionResult segmentationOffsetUpdateResult = ExecuteStandardCommand(segmentationOffsetUpdateCommand);

            Log.Info(LogEnum.C0968, segmentationOffsetUpdateResult.CommandResult);

            if (commandResult != CommandResult.Completed || segmentationOffsetUpdateResult.CommandResult != CommandResult.Completed)
            {
                return CommandResult.Failed;
            }
            else
            {
                return CommandResult.Completed;
            }
        }

        private int GetLengthOfAllSegments()
        {
            // Sum throws on a null list; both callers reach this only after AppendSegment has
            // filled segments.
            return segments.Sum(segment => segment.Length);
        }

        /// <summary>
        /// The caller must have created segments. The first segment is stored whole, header
        /// included, and each later one is stored from attributeDataStartIndex onward.
        /// </summary>
        private void AppendSegment(byte[] segmentBytes, int attributeDataStartIndex)
        {
            byte[] segment = segmentBytes;

            // This is all but the first segment.
            if (segments.Count > 0)
            {
                // Chop off any header bytes present (not attribute data) to ensure we don't include headers when calculating the segment length and the re-constructed attribute data value.
                segment = new byte[segmentBytes.Length - attributeDataStartIndex];
                Array.Copy(segmentBytes, attributeDataStartIndex, segment, 0, segment.Length);
            }

            Log.Info(LogEnum.C0969, segment.Length);
            Log.Debug(LogEnum.C0970, segment.AsHexString(" "));

            segments.Add(segment);
        }

        private StandardCmd CreateSegmentationOffsetUpdateCommand(int segmentOffset)
        {
            // The offset is encoded as a variable-length integer and prefixed with its encoded
            // length. It is placed after two fixed bytes and sent as a request of type 0x62. A
            // null from either encoder becomes a zero length and an empty value.
            byte[] segmentationOffsetBytes = EncodingProtocol.EncodeIntUvarValue(segmentOffset);
            byte[] segmentationOffsetUpdateCommandAttributeLength = EncodingProtocol.EncodeLength(segmentationOffsetBytes?.Length ?? 0);
            string segmentationOffsetUpdateCommandString = $"10 06 {segmentationOffsetUpdateCommandAttributeLength?.AsHexString(" ")} {segmentationOffsetBytes?.AsHexString(" ")}";
            byte[] segmentationOffsetUpdateCommandBytes = segmentationOffsetUpdateCommandString.HexStringAsByteArray();

            return new StandardCmd(0x62,
                                                segmentationOffsetUpdateCommandBytes);
        }

        /// <summary>
        /// Walks the reply header: type byte, message length, the byte at the sequence position,
        /// status, attribute length, object id, one attribute id byte, then the data length. Data
        /// starts right after that. rawAttributeDataLength is only logged.
        /// </summary>
        private int GetAttributeDataStartIndex(byte[] response)
        {
            var objLength = DecodingProtocol.DecodeLength(response, 1);
            var commandResultIndex = 1 + objLength.NumberOfBytesInLength + 1;
            var attrLength = DecodingProtocol.DecodeLength(response, commandResultIndex + 1);
            var objectIdIndex = commandResultIndex + 1 + attrLength.NumberOfBytesInLength;
            var objectIdLength = DecodingProtocol.DecodeObjectId(response, objectIdIndex);
            var attrIdIndex = objectIdIndex + objectIdLength.NumberOfBytesInLength + 1;
            var attributeDataLength = DecodingProtocol.DecodeLength(response, attrIdIndex);
            var attributeDataStartIndex = attrIdIndex + attributeDataLength.NumberOfBytesInLength;
            long rawAttributeDataLength = 1 + objLength.NumberOfBytesInLength + objLength.Length;

            Log.Info(LogEnum.C0971, attributeDataStartIndex, rawAttributeDataLength);

            return attributeDataStartIndex;
        }

        /// <summary>
        /// Reads only the status byte, at 1 + length bytes + 1, without checking the rest; this
        /// suits partial segment replies.
        /// </summary>
        private CommandResult GetCommandResult(byte[] response)
        {
            var objLength = DecodingProtocol.DecodeLength(response, 1);
            var commandResultIndex = 1 + objLength.NumberOfBytesInLength + 1;
            var commandResult = DecodingProtocol.DecodeResponseStatus(response[commandResultIndex]);

            return commandResult.AsCommandResult();
        }

        /// <summary>
        /// Writes the current counter into the frame in place, right after the message length,
        /// where CreateProtocolHeader put it.
        /// </summary>
        private byte[] UpdateSequenceNumber(byte[] commandBytes)
        {
            var len = DecodingProtocol.DecodeLength(commandBytes, 1);
            commandBytes[1 + len.NumberOfBytesInLength] = sequenceNumber;

            return commandBytes;
        }

        /// <summary>
        /// Derives the result from the status byte. A successful reply of type 0x60 must have
        /// exactly the length its header states, and its attribute values go into the repositories.
        /// Failed replies of type 0x61 or 0x62 with a specific reason become FailedUndefined.
        /// </summary>
        private CommandResult ProcessResponse(byte[] response, string? headerLabel = null)
        {
            var len = DecodingProtocol.DecodeLength(response, 1);
            var index = 1 + len.NumberOfBytesInLength + 1;
            var status = DecodingProtocol.DecodeResponseStatus(response[index]);
            var commandResult = status.AsCommandResult();

            if (status == ResponseStatus.Success && response[0] == 0x60)
            {
                // Expected size is the length bytes, the encoded length and the type byte.
                // Example: one length byte holding 10 means exactly 12 bytes; any other size is
                // treated as a communication failure.
                var headerLength = len.NumberOfBytesInLength + len.Length + 1;

                if (headerLength != response.Length)
                {
                    Log.Error(S0145, headerLength, response.Length);
                    return CommandResult.CommunicationFailure;
                }

                // Skips the status byte, since attribute values start after it.
                index++;
                var attributeValues = DecodingProtocol.DecodeGetResponse(response, index);

                if (attributeValues.Count > 0)
                {
                    attributeRepository.AddOrUpdate(attributeValues);

                    // Values are also copied into the repository of the snapshot named last, if
                    // the dictionary still holds it.
                    if (currentSnapshotIdentifier != null)
                    {
                        AttributeRepository snapshotRepository;
                        snapshotRepositories.TryGetValue(currentSnapshotIdentifier, out snapshotRepository);
                        snapshotRepository?.AddOrUpdate(attributeValues);
                    }

                    // A header label names a session data property, matched case-insensitively.
                    // The first decoded value is written to it as hex without separators; if no
                    // property matches, nothing is written.
                    if (!String.IsNullOrEmpty(headerLabel))
                    {
                        var properties = sessionData.GetType().GetRuntimeProperties();
                        var property = properties.FirstOrDefault(p => string.Equals(p.Name, headerLabel, StringComparison.OrdinalIgnoreCase));

                        if (property != null)
                        {
                            property.SetValue(sessionData, attributeValues.First().Value.AsHexString(string.Empty));
                        }
                    }
                }
                else
                {
                    Log.Info(LogEnum.C0720);
                }
            }
            else if (status == ResponseStatus.Failed)
            {
                // The failure reason follows the status byte. Reason 1 on a 0x61 reply or reason 2
                // on a 0x62 reply maps to FailedUndefined; anything else keeps the decoded result.
                index++;

                var isUndefinedFailure = response[0] == 0x61;
                var isOutOfSequence = response[0] == 0x62;

                if (isUndefinedFailure || isOutOfSequence)
                {
                    var failureReason = DecodingProtocol.DecodeFailureReason(response, index);

                    if (failureReason != null)
                    {
                        if (isUndefinedFailure)
                        {
                            switch ((int?)failureReason)
                            {
                                case 1:
                                    commandResult = CommandResult.FailedUndefined;
                                    break;
                            }
                        }
                        else if (isOutOfSequence)
                        {
                            switch ((int?)failureReason)
                            {
                                case 2:
                                    commandResult = CommandResult.FailedUndefined;
                                    break;
                            }
                        }
                    }
                }
            }

            return commandResult;
        }

        private bool AllowUndefined(ICommand command, CommandResult commandResult)
        {
            var standardCmd = command as StandardCmd;

            // Only standard commands flagged AllowUndefined may continue, and only past
            // FailedUndefined.
            return (standardCmd != null && standardCmd.AllowUndefined && commandResult == CommandResult.FailedUndefined);
        }

        /// <summary>
        /// Frame layout is request type, encoded message length, sequence number, encoded payload
        /// length, then the payload that the caller appends. The message length counts the sequence
        /// byte, the payload length bytes and the payload. For example, a 3-byte payload whose
        /// length encodes in one byte gives 1 + 1 + 3 = 5.
        /// </summary>
        private List<byte> CreateProtocolHeader(byte requestType, byte[] payload)
        {
            byte[] payloadLength = EncodingProtocol.EncodeLength(payload.Length);
            byte[] messageLength = EncodingProtocol.EncodeLength(1 + payloadLength.Length + payload.Length);

            List<byte> content = new List<byte>();
            content.Add(requestType);
            content.AddRange(messageLength);
            content.Add(sequenceNumber);
            content.AddRange(payloadLength);

            Log.Debug(LogEnum.S0110, content.ToArray().AsHexString(" "));

            return content;
        }

        /// <summary>
        /// Counts from 0 to 127 and wraps; for example, 126 becomes 127, then 0. It is called after
        /// each write and after an abort request, so each frame sent gets its own number.
        /// </summary>
        private void IncrementSequenceNumber()
        {
            if (sequenceNumber == 127)
            {
                sequenceNumber = 0;

                return;
            }

            sequenceNumber++;
        }

        /// <summary>
        /// Replaces any open batch with an empty one, whose request type is set by the first
        /// command added.
        /// </summary>
        private ExecutionResult StartBatch()
        {
            Log.Info(LogEnum.S0135);
            batchedCmdData = new BatchedCmdData();
            return new ExecutionResult(CommandResult.Completed);
        }

        /// <summary>
        /// Throws on a batch with no commands. The batch is cleared before sending, so
        /// ExecuteStandardCommand sends the combined payload instead of batching it again.
        /// </summary>
        private ExecutionResult CommitBatch()
        {
            Log.Info(LogEnum.S0136);

            if (!batchedCmdData.RequestType.HasValue)
            {
                throw new WorkflowExecutionException("Cannot commit empty batch");
            }

            StandardCmd standardCmd = new StandardCmd((byte)batchedCmdData.RequestType, batchedCmdData.Payload);

            batchedCmdData = null;
            return ExecuteStandardCommand(standardCmd);
        }

        /// <summary>
        /// Makes the given identifier the target for later replies, replacing any repository
        /// already stored under it with an empty one.
        /// </summary>
        private ExecutionResult CreateSnapshot(SessionRecordDataSetNameCmd sessionRecordDataSetNameCmd)
        {
            Log.Info(LogEnum.S0137, sessionRecordDataSetNameCmd.SnapshotIdentifier);
            currentSnapshotIdentifier = sessionRecordDataSetNameCmd.SnapshotIdentifier;
            snapshotRepositories[sessionRecordDataSetNameCmd.SnapshotIdentifier] = new AttributeRepository();
            return new ExecutionResult(CommandResult.Completed);
        }

        /// <summary>
        /// Each socket event only pulses the monitor; the waiting loop reads the socket state
        /// itself after waking.
        /// </summary>
        private void OnReconnecting(SocketReconnectingEvent e)
        {
            Log.Info(LogEnum.S0138);
            NotifyLock();
        }

        private void OnReconnected(SocketReconnectedEvent e)
        {
            Log.Info(LogEnum.S0139);
            NotifyLock();
        }

        private void OnDisconnected(SocketDisconnectedEvent e)
        {
            Log.Info(LogEnum.S0140);
            NotifyLock();
        }

        /// <summary>
        /// Pulse must be called while holding the lock, and it wakes at most one thread waiting in
        /// ExecuteEncodedCommand.
        /// </summary>
        private void NotifyLock()
        {
            lock (telemetryLock)
            {
                Monitor.Pulse(telemetryLock);
            }
        }

        /// <summary>
        /// Sends a four-byte frame carrying the current sequence number and the one to abort, then
        /// advances the counter because that frame used it. An AbortLastCommandException is logged
        /// and the counter is left unchanged.
        /// </summary>
        private void AbortLastCommand(byte sequenceNumberToAbort)
        {
            Log.Info(LogEnum.S0194);

            byte[] abortLastCommandBytes = new byte[] { 0x65, 0x02, sequenceNumber, sequenceNumberToAbort };

            try
            {
                ReadResult abortLastCommandReadResult = socket.AbortLastCommand(abortLastCommandBytes);
                Log.Info(LogEnum.S0195, abortLastCommandReadResult);

                IncrementSequenceNumber();
            }
            catch (AbortLastCommandException ex)
            {
                Log.Exception("Failed to abort last command due to exception", ex);
            }
        }
        /// <summary>
        /// Called during a reconnect. Compares the attribute value with that recorded during the preamble stage.
        /// </summary>
        private BleSessionConfirmationResult ConfirmBleSessionUnchanged()
        {
            Log.Info(LogEnum.C0723, getBleSessionConfirmationAttributeCmd);

            // Sent with confirmation turned off for this command, so it cannot recurse. A
            // successful reply refreshes the stored attribute before the comparison.
            ExecutionResult getAttributeValueResult = ExecuteStandardCommand(getBleSessionConfirmationAttributeCmd);
            // Starts as Error, which stands when the query fails. A byte-for-byte match gives
            // Success and a mismatch gives Failed.
            BleSessionConfirmationResult bleSessionConfirmationResult = BleSessionConfirmationResult.Error;

            if (getAttributeValueResult.CommandResult == CommandResult.Completed)
            {
                var bleSessionAttribute = attributeRepository.Get(getBleSessionConfirmationAttributeCmd.ObjectId, getBleSessionConfirmationAttributeCmd.AttributeId);

                Log.Debug(LogEnum.C0722, bleSessionConfirmationValue.AsHexString(" "), bleSessionAttribute.Value.AsHexString(" "));

                if (bleSessionAttribute.Value.SequenceEqual(bleSessionConfirmationValue))
                {
                    Log.Verify(LogEnum.C0724, bleSessionAttribute.Value.Base64UrlSafeEncode(), bleSessionConfirmationValue.Base64UrlSafeEncode());
                    bleSessionConfirmationResult = BleSessionConfirmationResult.Success;
                }
                else
                {
                    Log.Verify(LogEnum.C0725, bleSessionAttribute.Value.Base64UrlSafeEncode(), bleSessionConfirmationValue.Base64UrlSafeEncode());
                    bleSessionConfirmationResult = BleSessionConfirmationResult.Failed;
                }
            }
            else
            {
                Log.Verify(LogEnum.C0726);
            }

            // An interruption or disconnect overrides any earlier outcome, so the caller reports a
            // lost connection instead of a mismatch.
            if (getAttributeValueResult.CommandResult == CommandResult.FailedConnectionInterrupted || socket.IsDisconnected)
            {
                bleSessionConfirmationResult = BleSessionConfirmationResult.ConnectionInterupted;
            }

            return bleSessionConfirmationResult;
        }

        private StandardCmd CreateGetLastExecutedCommand()
        {
            // Build the GetLastExecutedCommandCmd
            var getLastExecutedCommand = "86 09 01";
            // Built fresh on each call from a constant hex payload, with request type 0x60.
            var getLastExecutedCommandBytes = getLastExecutedCommand.HexStringAsByteArray();

            return new StandardCmd(0x60,
                                     getLastExecutedCommandBytes, null, false, false, false, false, 0);
        }

        /// <summary>
        /// Queries the last executed command and compares it with request. It returns Executed when
        /// the 7-byte value has 3 at index 4, the request's sequence number at index 5 and 0 at
        /// index 6. Any other 7-byte value gives NotExecuted, a collision gives Pending, and
        /// anything else gives Unknown, including a value of another length.
        /// </summary>
        private LastCommandResult WasLastCommandExecutedByFw(byte[] request)
        {
            if (request == null)
            {
                Log.Error(LogEnum.P0304);
                return LastCommandResult.Unknown;
            }

            try
            {
                Log.Info(LogEnum.P0305);
                // Set for the nested query so a collision ends its retry loop at once; the finally
                // block clears it even if the query throws.
                checkingLastCommandExecution = true;

                // Build the GetLastExecutedCommandCmd
                var getLastExecutedCommand = CreateGetLastExecutedCommand();
                var lastCommandExecutedResponse = ExecuteStandardCommand(getLastExecutedCommand);

                LastCommandResult lastCommandResult = LastCommandResult.Unknown;

                if (lastCommandExecutedResponse.CommandResult == CommandResult.Completed)
                {
                    var lastExecutedCommandResponse = attributeRepository.Get(777, 1);
                    Log.Info(LogEnum.P0306, request?.AsHexString(" "), lastExecutedCommandResponse?.Value?.AsHexString(" "));

                    if (lastExecutedCommandResponse != null && lastExecutedCommandResponse.Value != null && lastExecutedCommandResponse.Value.Length == 7)
                    {
                        var requestLength = DecodingProtocol.DecodeLength(request, 1);
                        // The request's sequence number sits right after its length bytes, where
                        // CreateProtocolHeader put it.
                        byte requestSequenceNumber = request[1 + requestLength.NumberOfBytesInLength];

                        byte lastCommandResultStatus = lastExecutedCommandResponse.Value[4];
                        byte lastCommandResultSequenceNumber = lastExecutedCommandResponse.Value[5];
                        byte lastCommandResultRC = lastExecutedCommandResponse.Value[6];

                        lastCommandResult = (lastCommandResultStatus == 3
                            && requestSequenceNumber == lastCommandResultSequenceNumber
                            && lastCommandResultRC == 0) ? LastCommandResult.Executed : LastCommandResult.NotExecuted;
                    }
                }
                else if (lastCommandExecutedResponse.CommandResult == CommandResult.FailedCommandCollision)
                {
                    lastCommandResult = LastCommandResult.Pending;
                }
                else
                {
                    Log.Error(LogEnum.P0307, lastCommandExecutedResponse);
                    lastCommandResult = LastCommandResult.Unknown;
                }

                Log.Info(LogEnum.P0308, lastCommandResult);

                return lastCommandResult;
            }
            finally
            {
                checkingLastCommandExecution = false;
            }
        }

        /// <summary>
        /// Stores the action for its event. For RestartScript the argument is parsed as the restart
        /// budget with the invariant culture, and int.Parse throws if it is not an integer.
        /// </summary>
        private ExecutionResult UpdateFailureHandling(FailureHandlingCmd failureHandlingCmd, bool isScriptRetry)
        {
            failureHandling[failureHandlingCmd.FailureEvent] = failureHandlingCmd.FailureAction;

            if (failureHandlingCmd.FailureAction == FailureAction.RestartScript)
            {
                maxRetryCount = int.Parse(failureHandlingCmd.FailureArguments, CultureInfo.InvariantCulture);

                //  If we are already in a retry loop, we must not reset the retry count
                if (!isScriptRetry)
                {
                    // Resetting only on a first run means a script that sets this again on every
                    // restart still runs out of restarts.
                    Log.Debug(LogEnum.P0366);
                    scriptRetryCount = 0;
                }
            }

            return new ExecutionResult(CommandResult.Completed);
        }

        /// <summary>
        /// Counts the restart before checking, so a budget of N allows N restarts and N + 1 runs.
        /// For example, with a budget of 2, counts 1 and 2 pass and 3 fails; a budget of 0 allows
        /// no restart.
        /// </summary>
        private bool CanRetryScript()
        {
            scriptRetryCount++;

            if (scriptRetryCount > maxRetryCount)
            {
                Log.Error(LogEnum.P0367, maxRetryCount);
                return false;
            }

            Log.Info(LogEnum.P0368, scriptRetryCount, maxRetryCount);
            return true;
        }
    }
}
