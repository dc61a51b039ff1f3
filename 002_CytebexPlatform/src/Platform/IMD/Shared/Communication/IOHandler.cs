using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.IMD.Communication;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Workflow.Communication;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using AbtBleCommProxy;
using DataTransferStatus = AbtBleCommProxy.DataTransferStatus;

namespace Cytebex.Platform.IMD.Communication;

/// <summary>
///     Provides a common abstraction for writing and reading data to/from the ICM.
/// </summary>
public class IOHandler
{
    /// <summary>
    ///     Object to lock the writes and reads to/from the ICM against. This allows us to ensure that only one asynchronous
    ///     client is processed at a time. Named such that it does not conflict with other system object names.
    /// </summary>
    private readonly object writeLock = new();

    /// <summary>
    ///     Object to lock the writes and reads to/from the ICM against. This allows us to ensure that only one asynchronous
    ///     client is processed at a time. Named such that it does not conflict with other system object names.
    /// </summary>
    private readonly object readLock = new();

    private readonly PerformanceMonitor monitor;
    private readonly int defaultReadTimeout;
    private readonly int defaultWriteTimeout;

    /// <summary>
    ///     Gets a value indicating whether abort has been requested for the current operation.
    /// </summary>
    private volatile bool _abortRequested;
    /// <summary>
    /// Used to stretch the read timeout in CalculateTimeout when a multi-packet response starts.
    /// </summary>
    private readonly int minBytesPerSecond;
    /// <summary>
    /// Read without a lock from the receive callback, which routes packets differently while an
    /// abort command is in flight.
    /// </summary>
    private volatile bool isAborting;
    private DataTransferStatus? lastDataTransferStatus;
    private ReadResultCode readResultCode = ReadResultCode.NotSet;
    private CommProxyStatus writeStatus;
    private bool readSuccessful;
    private int messageLength;
    private int readTimeout;
    private int readIndex;
    private bool waitingForPendingResponse;

    /// <summary>
    ///     Holds all received data during a read.
    /// </summary>
    private List<byte> receivedData = [];

    /// <summary>
    ///     Initializes a new instance of the <see cref="IOHandler" /> class.
    /// </summary>
    /// <param name="performanceMonitor">The performance monitor.</param>
    /// <param name="appBluetoothConfig">Application bluetooth configuration.</param>
    public IOHandler(PerformanceMonitor performanceMonitor, AppBluetoothConfig appBluetoothConfig)
    {
        monitor = performanceMonitor;
        defaultReadTimeout = appBluetoothConfig.DefaultReadTimeout;
        defaultWriteTimeout = appBluetoothConfig.DefaultWriteTimeout;
        minBytesPerSecond = appBluetoothConfig.MinBytePerSecond;
    }

    public bool AbortRequested
    {
        get => _abortRequested;

        // Either value wakes any waiting Write or Read, which then re-checks the flag.
        // Monitor.Pulse requires holding the lock, hence the lock blocks.
        set
        {
            _abortRequested = value;
            // Triggers the timeout early for the current operation.
            lock (writeLock)
            {
                Monitor.Pulse(writeLock);
            }
            lock (readLock)
            {
                Monitor.Pulse(readLock);
            }
        }
    }

    /// <summary>
    ///     Write data to the ICM.
    /// </summary>
    /// <param name="deviceEntry">Proxy object representing connected ICM.</param>
    /// <param name="data">The data to write to the ICM.</param>
    public void Write(DeviceEntry deviceEntry, byte[] data)
    {
        monitor.OnWriteStarted();

        // With an abort pending, nothing is sent and the method falls through to the failure path,
        // which always throws.
        if (!AbortRequested)
        {
            // Read state is reset before sending, so a response that arrives straight after
            // WriteData belongs to this command. This happens under readLock because the receive
            // callbacks use the same fields.
            lock (readLock)
            {
                readSuccessful = false;
                waitingForPendingResponse = false;
                readResultCode = ReadResultCode.NotSet;
                readTimeout = defaultReadTimeout;
                readIndex = 0;
                lastDataTransferStatus = null;
                ClearBuffers();
            }

            lock (writeLock)
            {
                // Set before WriteData so that a DataWritten or FailedToWrite callback arriving
                // before the wait below is not lost.
                writeStatus = CommProxyStatus.BleWriteCharRequested;
            }

            Log.Info(LogEnum.S0068, data.AsHexString());

            var status = deviceEntry.WriteData(data);

            CommProxyStatusLogger.LogCommProxyStatus(status);

            if (status == CommProxyStatus.Success)
            {
                lock (writeLock)
                {
                    // The wait is skipped if a callback already changed the status. Monitor.Wait
                    // returns false only on timeout.
                    var notTimedOut = writeStatus != CommProxyStatus.BleWriteCharRequested || Monitor.Wait(writeLock, defaultWriteTimeout);

                    if (writeStatus == CommProxyStatus.Success)
                    {
                        Log.Info(LogEnum.S0069);
                        monitor.OnWriteCompleted(data.Length);
                        return;
                    }

                    if (!notTimedOut)
                    {
                        Log.Error(LogEnum.S0081);
                    }
                }
            }
            else
            {
                Log.Error(LogEnum.S0192, status);
            }
        }
        else
        {
            Log.Error(LogEnum.S0080);
        }

        monitor.OnWriteFailed();

        // Every failure path ends here and always throws. A disconnect or Bluetooth off is
        // reported separately from other write failures.
        lock (writeLock)
        {
            if (writeStatus == CommProxyStatus.CommProxyDisconected || !ServiceUtil.Get<IDevice>().BluetoothEnabled)
            {
                throw new BluetoothOffException("Write failed due to Bluetooth off");
            }

            throw new WriteFailureException("Data could not be written to the device");
        }
    }

    /// <summary>
    ///     Supplies feedback to IOHandler that data was written to the device succesfully.
    /// </summary>
    public void DataWritten()
    {
        lock (writeLock)
        {
            writeStatus = CommProxyStatus.Success;
            Monitor.Pulse(writeLock);
        }
    }

    /// <summary>
    ///     Supplies feedback to IOHandler that data was not written to the device succesfully.
    /// </summary>
    /// <param name="status">status reason for failure.</param>
    public void FailedToWrite(CommProxyStatus status)
    {
        lock (writeLock)
        {
            writeStatus = status;
            Log.Error(LogEnum.S0082, status);
            CommProxyStatusLogger.LogCommProxyStatus(status);
            Monitor.Pulse(writeLock);
        }
    }

    /// <summary>
    ///     Read data from the ICM.
    /// </summary>
    /// <param name="initialTimeout">The timeout this read operation should take, in milliseconds. This value may be extended</param>
    /// <returns>The data read back from the ICM or an empty array if data never read before the timeout.</returns>
    public ReadResult Read(int initialTimeout)
    {
        monitor.OnReadStarted();

        if (!AbortRequested)
        {
            Log.Info(LogEnum.S0070, initialTimeout);

            lock (readLock)
            {
                var invokedWithLowerTimeout = false;

                // A caller asking for less than the current readTimeout keeps the larger value and
                // gets no extension wait below.
                if (initialTimeout < readTimeout)
                {
                    invokedWithLowerTimeout = true;
                }
                else
                {
                    readTimeout = initialTimeout;
                }

                var notTimedOut = true;

                // The wait is skipped if a callback already finished the read or recorded an error
                // before Read was called.
                if (!readSuccessful && readResultCode is ReadResultCode.NotSet or ReadResultCode.Successful)
                {
                    notTimedOut = Monitor.Wait(readLock, readTimeout);

                    // HandleStart may raise readTimeout during the first wait. If that wait times
                    // out, the difference is waited for as well. Example: initialTimeout 5000,
                    // raised to 8000, so a further 3000 ms is waited.
                    if (!invokedWithLowerTimeout && !AbortRequested && !notTimedOut && readTimeout > initialTimeout)
                    {
                        Log.Info(LogEnum.S0172, readTimeout - initialTimeout);

                        notTimedOut = Monitor.Wait(readLock, readTimeout - initialTimeout);
                    }
                }

                if (readSuccessful)
                {
                    Log.Info(LogEnum.S0071, receivedData.Count);
                    monitor.OnReadCompleted(receivedData.Count);
                    readResultCode = ReadResultCode.Successful;
                    return new ReadResult(receivedData.ToArray(), readResultCode);
                }

                // An error code set by a callback takes precedence and is returned unchanged,
                // unless a pending response is awaited.
                if (readResultCode != ReadResultCode.NotSet && !waitingForPendingResponse)
                {
                    Log.Error(LogEnum.S0192, readResultCode);
                }
                else if (AbortRequested)
                {
                    Log.Error(LogEnum.S0083);
                    readResultCode = ReadResultCode.Aborted;
                }
                else if (!notTimedOut)
                {
                    Log.Error(LogEnum.S0084);
                    readResultCode = ReadResultCode.Timeout;

                    // When a pending response is awaited, partial data is dropped on timeout so
                    // that stale bytes are not returned.
                    if (waitingForPendingResponse)
                    {
                        receivedData.Clear();
                    }
                }
                else
                {
                    Log.Error(LogEnum.S0085);
                    readResultCode = ReadResultCode.Failed;
                }
            }
        }
        else
        {
            Log.Error(LogEnum.S0083);
            readResultCode = ReadResultCode.Aborted;
        }

        // Failed results still carry whatever bytes were buffered.
        lock (readLock)
        {
            monitor.OnReadFailed(receivedData.Count);
            return new ReadResult(receivedData.ToArray(), readResultCode);
        }
    }

    /// <summary>
    /// Never throws. Failures are logged and returned as Failed with null data. isAborting routes
    /// incoming packets through HandleReceivedDataDuringAbort for the duration of this call.
    /// </summary>
    public ReadResult AbortLastCommand(DeviceEntry deviceEntry, byte[] abortCommand)
    {
        try
        {
            isAborting = true;
            Write(deviceEntry, abortCommand);
            return Read(defaultReadTimeout);
        }
        catch (Exception e)
        {
            Log.Exception("Error aborting last command: " + abortCommand?.AsHexString(), e);
            return new ReadResult(null, ReadResultCode.Failed);
        }
        finally
        {
            isAborting = false;
        }
    }

    public void DataReceived(DataReceivedMsgArgs args)
    {
        Log.Debug(LogEnum.S0014,
            args.DataTransferStatus, args.Status, args.Data?.Length, args.Data?.AsHexString());

        // A checksum error is recorded even while aborting, because it is checked first.
        if (args.Status == CommProxyStatus.DecodeMsgChecksumError)
        {
            CrcErrorDetected();
        }
        else if (isAborting)
        {
            HandleReceivedDataDuringAbort(args);
        }
        else if (args.Data != null)
        {
            HandleReceivedData(new ReceivedData(args.DataTransferStatus, args.Data));
        }
        else
        {
            Log.Error(LogEnum.S0204);
        }
    }

    /// <summary>
    /// A synthetic Abort packet goes through sequence validation, so it is only accepted after
    /// Start or Continue.
    /// </summary>
    public void AbortDataReceived()
    {
        HandleReceivedData(new ReceivedData(DataTransferStatus.Abort, []));
    }

    public void ClearBuffers()
    {
        receivedData = [];
    }

    private void HandleReceivedDataDuringAbort(DataReceivedMsgArgs args)
    {
        if (args.DataTransferStatus == DataTransferStatus.Complete)
        {
            // During an abort, only Complete packets whose first byte is 99 are processed.
            // Resetting the last status makes the next packet start a fresh sequence.
            if (args.Data?[0] == 99)
            {
                lock (readLock)
                {
                    HandleComplete(args.Data);
                    lastDataTransferStatus = null;
                }
            }
        }
    }

    private void HandleReceivedData(ReceivedData receivedData)
    {
        var dataTransferStatus = receivedData.DataTransferStatus;
        var data = receivedData.Data;

        lock (readLock)
        {
            // If this is no longer expected then just ignore it, as could cause issues advancing
            // the current read and twatch registered for the next command
            if (AbortRequested)
            {
                Log.Error(LogEnum.S0083);
                return;
            }

            try
            {
                if (!ValidateDataTransferStatus(dataTransferStatus))
                {
                    InvalidDataTransferStatusSequenceDetected(lastDataTransferStatus, dataTransferStatus);
                    return;
                }

                switch (dataTransferStatus)
                {
                    case DataTransferStatus.Complete:
                        HandleComplete(data);
                        break;

                    case DataTransferStatus.Start:
                        HandleStart(data);
                        break;

                    case DataTransferStatus.Continue:
                        HandleContinue(data);
                        break;

                    case DataTransferStatus.End:
                        HandleEnd(data);
                        break;

                    case DataTransferStatus.Abort:
                        Log.Error(LogEnum.C1423, DataTransferStatus.Abort);
                        HandleAborted();
                        break;

                    case DataTransferStatus.Interrupted:
                        Log.Error(LogEnum.C1423, DataTransferStatus.Interrupted);
                        HandleInterrupted();
                        break;

                    case DataTransferStatus.TransportLayerError:
                        Log.Error(LogEnum.C1423, DataTransferStatus.TransportLayerError);
                        HandleTransportLayerError();
                        break;

                    case DataTransferStatus.Timeout:
                        Log.Error(LogEnum.C1423, DataTransferStatus.Timeout);
                        HandleTimeout();
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Exception("Exception encountered processing data received", e);

                readResultCode = ReadResultCode.Failed;
                Monitor.Pulse(readLock);
            }
            finally
            {
                // This runs even after a rejected sequence or an exception. The next packet is
                // therefore validated against this status.
                lastDataTransferStatus = receivedData.DataTransferStatus;
            }
        }
    }

    /// <summary>
    /// Clearing readSuccessful makes the next Read wait again instead of returning the response
    /// already received.
    /// </summary>
    public void WaitForPendingResponse()
    {
        lock (readLock)
        {
            readSuccessful = false;
            waitingForPendingResponse = true;
        }
    }

    /// <summary>
    /// After nothing, Complete, End or Abort, only Complete or Start is allowed. After Start or
    /// Continue, End, Continue or an error status is allowed. After Interrupted,
    /// TransportLayerError or Timeout, the packet is logged and accepted.
    /// </summary>
    private bool ValidateDataTransferStatus(DataTransferStatus dataTransferStatus)
    {
        if (lastDataTransferStatus is { } lastDataTransferStatusValue)
        {
            switch (lastDataTransferStatusValue)
            {
                case DataTransferStatus.Complete:
                case DataTransferStatus.End:
                case DataTransferStatus.Abort:
                    return dataTransferStatus is DataTransferStatus.Complete or DataTransferStatus.Start;

                case DataTransferStatus.Start:
                case DataTransferStatus.Continue:
                    return dataTransferStatus is DataTransferStatus.End or DataTransferStatus.Continue
                        or DataTransferStatus.Interrupted or DataTransferStatus.TransportLayerError or
                        DataTransferStatus.Abort or DataTransferStatus.Timeout;
            }
        }
        else
        {
            return dataTransferStatus is DataTransferStatus.Complete or DataTransferStatus.Start;
        }

        Log.Error(LogEnum.S0197, lastDataTransferStatus,
            dataTransferStatus);
        return true;
    }

    /// <summary>
    ///     Handles the DataTransferStatus Complete.
    ///     This implies only a single range request/response packet is used to receive all the data just requested.
    /// </summary>
    /// <param name="data">The data.</param>
    private void HandleComplete(byte[]? data)
    {
        // A single-packet response replaces any buffered data and must match its declared length
        // exactly.
        ClearBuffers();
        receivedData.AddRange(data);
        messageLength = DecodeMessageLength(data);

        // If byte received does not match byte length then something's wrong
        if (messageLength == data.Length)
        {
            // Notify the IOHandler that the data we were waiting for has now arrived
            readSuccessful = true;
            Monitor.Pulse(readLock);
        }
        else
        {
            InvalidMessageLengthDetected();
        }
    }

    /// <summary>
    ///     Handles DataTransferStatus Start.
    ///     This implies multiple range request/response packets are used to receive all the data just requested.
    /// </summary>
    /// <param name="data">The data.</param>
    private void HandleStart(byte[] data)
    {
        ClearBuffers();

        receivedData.AddRange(data);
        messageLength = DecodeMessageLength(data);

        // If byte received exceeds byte length then something's wrong
        if (messageLength >= data.Length)
        {
            readTimeout = CalculateTimeout(readTimeout);

            Log.Info(LogEnum.S0173, readTimeout);

            readIndex = data.Length;
        }
        else
        {
            InvalidMessageLengthDetected();
        }
    }

    /// <summary>
    ///     Handles DataTransferStatus Continue.
    ///     This implies multiple range request/response packets are used to receive all the data just requested.
    /// </summary>
    /// <param name="data">The data.</param>
    private void HandleContinue(byte[] data)
    {
        // Bytes are appended before the bounds check, so a failed result includes the overflowing
        // packet.
        receivedData.AddRange(data);

        // If byte received exceeds byte length then something's wrong
        if (readIndex + data.Length <= messageLength)
        {
            readIndex += data.Length;
        }
        else
        {
            InvalidMessageLengthDetected();
        }
    }

    /// <summary>
    ///     Handles DataTransferStatus End.
    ///     This implies multiple range request/response packets are used to receive all the data just requested.
    /// </summary>
    /// <param name="data">Any data may have been sent with the end packet.</param>
    private void HandleEnd(byte[]? data)
    {
        if (data is { Length: > 0 })
        {
            receivedData.AddRange(data);
            readIndex += data.Length;
        }

        // Notify the IOHandler that the data we were waiting for has now arrived
        readSuccessful = readIndex == messageLength;
        Monitor.Pulse(readLock);
    }

    /// <summary>
    ///     Handles DataTransferStatus Abort.
    /// </summary>
    private void HandleAborted()
    {
        readResultCode = ReadResultCode.Aborted;
        Monitor.Pulse(readLock);
    }

    /// <summary>
    ///     Handles DataTransferStatus Interrupted.
    /// </summary>
    private void HandleInterrupted()
    {
        readResultCode = ReadResultCode.Failed;
        Monitor.Pulse(readLock);
    }

    /// <summary>
    ///     Handles DataTransferStatus TransportLayerError.
    /// </summary>
    private void HandleTransportLayerError()
    {
        readResultCode = ReadResultCode.Failed;
        Monitor.Pulse(readLock);
    }

    /// <summary>
    ///     Handles DataTransferStatus Timeout.
    /// </summary>
    private void HandleTimeout()
    {
        readResultCode = ReadResultCode.Timeout;
        Monitor.Pulse(readLock);
    }

    private void InvalidDataTransferStatusSequenceDetected(DataTransferStatus? last, DataTransferStatus current)
    {
        Log.Error(LogEnum.S0198, last, current);

        readResultCode = ReadResultCode.Failed;
        Monitor.Pulse(readLock);
    }

    /// <summary>
    ///     Handles case when the received response byte length does not match response length given by the ICM.
    /// </summary>
    private void InvalidMessageLengthDetected()
    {
        Log.Error(LogEnum.S0190);
        readResultCode = ReadResultCode.InvalidMessageLength;
        Monitor.Pulse(readLock);
    }

    private void CrcErrorDetected()
    {
        lock (readLock)
        {
            Log.Error(LogEnum.S0191);
            readResultCode = ReadResultCode.CrcCorruption;
            Monitor.Pulse(readLock);
        }
    }

    /// <summary>
    ///     Decodes the message length of the response. This allows us to verify we receive all the bytes for the response and
    ///     it also provides us the +2 bytes for the CRC as well.
    /// </summary>
    /// <param name="message">The message to be decoded.</param>
    /// <returns>Message length.</returns>
    private int DecodeMessageLength(byte[] message)
    {
        // Byte 0 precedes the length field. Total = 1 + size of the length field + encoded length.
        // Example: a 1-byte length field holding 10 gives 12.
        var dimLength = DecodingProtocol.DecodeLength(message, 1);
        long messageLength = 1 + dimLength.NumberOfBytesInLength + dimLength.Length;

        Log.Debug(LogEnum.S0015, messageLength, dimLength.NumberOfBytesInLength, message.Length);

        return (int)messageLength;
    }

    /// <summary>
    ///     Calculates the timeout.
    /// </summary>
    /// <param name="initialTimeout">The initial timeout.</param>
    /// <returns>The calculated timeout.</returns>
    private int CalculateTimeout(int initialTimeout)
    {
        // Each remaining byte to read is likely an expensive operation, so we need our timeout to dynamically grow along with the byte length
        var timeout = initialTimeout + (messageLength / minBytesPerSecond * 1000);

        // We could potentially exceed Int32.MaxValue (infinite) here if we are reading in the 10 of megabytes (minBytePerSecond*1000 milliseconds)
        if (timeout <= initialTimeout)
        {
            return initialTimeout;
        }

        return timeout;
    }
}

/// <summary>
/// Pairs a transfer status with its payload for HandleReceivedData.
/// </summary>
internal struct ReceivedData
{
    public ReceivedData(DataTransferStatus dataTransferStatus, byte[] data)
    {
        DataTransferStatus = dataTransferStatus;
        Data = data;
    }

    public DataTransferStatus DataTransferStatus { get; set; }

    public byte[] Data { get; set; }
}
