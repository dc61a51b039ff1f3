/*
 * Buffers log entries in a queue and lets a background thread append them, in batches of up to
 * ten, to size-capped files in a pendingLogs folder. Each entry's arguments are encrypted unless
 * the entry is at debug level. CreateZippedContentData gathers the oldest files, up to a size
 * budget, into an in-memory zip named after the time span of their logs, and returns the archive
 * with the list of files it took. CheckStorageSpaceAndCleanUpIfNeeded deletes older files once the
 * folder passes a storage cap. The flush thread and both of these methods take the same lock and
 * share the current-file path, byte count and file count.
 */
using Cytebex.Core.Data;
using Cytebex.Core.Event;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.File;
using Cytebex.Platform.Security;
using Cytebex.Shared.Data;
using Cytebex.Shared.IoTService;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Cytebex.Shared.LogUploadService.LogListeners;

public class RemoteLogListener : LogListener
{
    private const string LogFileNamePrefix = "app";
    private const string LogFileExtension = ".log";
    private const string PendingLogsFolderName = "pendingLogs";
    private readonly IFileSystem fileServices;
    private readonly string pendingLogsFolderPath;
    /// <summary>
    /// Guards the current-file fields and the folder contents, which the flush thread, zipping and
    /// cleanup all touch.
    /// </summary>
    private readonly object locker = new();
    private readonly Thread flushThread;
    /// <summary>
    /// Set only by CreateZippedContentData: null unless files were selected, and then the same list
    /// that is returned to the caller.
    /// </summary>
    private IList<IFile>? logFilesToDelete;
    /// <summary>
    /// Byte cap per log file; GetFileNameToWrite starts a new file when a batch would push the
    /// current file past it.
    /// </summary>
    private readonly int FileSize = 1024000;//1MB

    /// <summary>
    /// flushQueue
    /// </summary>
    private BlockingCollection<LogEntry> persistenceQueue = new(new ConcurrentQueue<LogEntry>());
    /// <summary>
    /// Set as a side effect of GetStartAndEndRangeTimeStamp and read right after it to build the
    /// ZipInfo.
    /// </summary>
    private string zipFileName = default;
    private string mostRecentFileFullPath = string.Empty;
    /// <summary>
    /// Seeded from the length on disk at start and increased after each successful append.
    /// </summary>
    private long totalBytesWrittenToMostRecentFile = default;
    /// <summary>
    /// Zero tells GetFileNameToWrite that no current file is tracked, so a new path must be made.
    /// </summary>
    private int currentLogNumFiles = default;

    /// <summary>
    /// Initializes a new instance of the <see cref="RemoteLogListener"/> class.
    /// Initialize local log cache settings and start thread to flush logs into log file.
    /// </summary>
    public RemoteLogListener()
    {
        this.fileServices = ServiceUtil.Get<IFileSystem>();
        // OpenIfExists keeps any logs already in the folder, so they are still picked up for
        // zipping.
        this.fileServices.LocalStorage.CreateFolder(PendingLogsFolderName, CollisionOption.OpenIfExists);
        this.pendingLogsFolderPath = System.IO.Path.Combine(this.fileServices.LocalStorage.FullPath, PendingLogsFolderName);
        // A background thread does not keep the process alive; its loop never returns.
        this.flushThread = new Thread(this.FlushLogsToFiles) { IsBackground = true };
        this.flushThread.Start();
    }

    /// <summary>
    /// Adding cached log to flush queue
    /// </summary>
    /// <param name="logEntry"></param>
    public override void Write(LogEntry logEntry) => this.persistenceQueue.Add(logEntry);

    /// <summary>
    /// This will zip the files of the lower size (based on the configuration) and empty the existing cached log file
    /// </summary>
    /// <returns>ZipInfo to be uploaded to the cloud</returns>
    public Tuple<ZipInfo, IList<IFile>>? CreateZippedContentData()
    {
        Log.Info(LogEnum.C1029);
        ZipInfo zipData = null;
        var toDate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        // Falls back to 10 MB when any part of the cloud config chain is null.
        int maxFileSizeMB = Repository.Get<ICloudDAO>().CloudData?.AzureConfig?.LogsConfig?.MaxLogFileUploadSizeInMB ?? 10;
        var fileSystem = ServiceUtil.Get<IFileSystem>();
        // Decimal megabytes: 10 gives 10,000,000 bytes.
        var maxFileSizeLimit = maxFileSizeMB * 1000000L;
        lock (this.locker)
        {
            this.logFilesToDelete = null;
            try
            {
                // Only resets the byte count and raises the file count; the returned path is
                // discarded.
                this.WriteNewFile();
                // Oldest first by last write time, so the oldest logs are the first ones selected.
                var files = fileSystem.LocalStorage.GetFolder(PendingLogsFolderName).GetFiles("*", SearchOption.AllDirectories)?.OrderBy(x => x.FileInfo.LastWriteTime);
                var selectedFilesForZipping = new List<IFile>();
                long currentZipFileSize = default;
                var highLimitMultiplier = 1.5; //increasing limit to 50%
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        // Files are taken while the total stays within 1.5 times the limit. With
                        // 10 MB, files of 6, 6 and 4 million bytes give totals of 6 and 12
                        // million, and the third would make 16 million, which stops the loop. A
                        // first file already over the budget leaves nothing selected.
                        if (currentZipFileSize + file.FileInfo.Length <= maxFileSizeLimit * highLimitMultiplier)
                        {
                            currentZipFileSize += file.FileInfo.Length;
                            selectedFilesForZipping.Add(file);
                        }
                        else
                        {
                            Log.Debug(LogEnum.C1260, currentZipFileSize);
                            break;
                        }
                    }
                }

                if (selectedFilesForZipping.Count > 0)
                {
                    this.zipFileName = this.GetStartAndEndRangeTimeStamp(selectedFilesForZipping);
                    var contentToZipDataArray = this.ZipLogFileContent(selectedFilesForZipping);
                    if (contentToZipDataArray != null)
                    {
                        zipData = new ZipInfo(this.zipFileName, contentToZipDataArray);
                        Log.Debug(LogEnum.C1261, currentZipFileSize, contentToZipDataArray.Length);
                    }

                    // Resetting the counters to zero makes the next flush start a fresh file, so
                    // new logs do not land in a file that has just been zipped.
                    this.totalBytesWrittenToMostRecentFile = 0;
                    this.mostRecentFileFullPath = string.Empty;
                    this.currentLogNumFiles = 0;
                    this.logFilesToDelete = selectedFilesForZipping;
                }
            }
            catch (IOException ioe)
            {
                Log.Exception("Error while trying to zip the log", ioe);
            }
        }

        // Always returns a tuple. The archive is null when nothing was selected or zipping failed,
        // and the list is null when nothing was selected.
        return new Tuple<ZipInfo, IList<IFile>>(zipData, this.logFilesToDelete);
    }

    /// <summary>
    /// This method will check the current storage space and clean up the old logs
    /// </summary>
    public void CheckStorageSpaceAndCleanUpIfNeeded()
    {
        // Defaults to 100 MB; a value of zero or below turns cleanup off.
        int maxStorageLimit = Repository.Get<ICloudDAO>().CloudData?.AzureConfig?.LogsConfig?.MaxLogStorageInMB ?? 100;
        if (maxStorageLimit > 0)
        {
            lock (this.locker)
            {
                try
                {
                    var fileSystem = ServiceUtil.Get<IFileSystem>();
                    var maxFileSizeLimit = maxStorageLimit * 1000000L;
                    long currentStorageSize = default;
                    var files = fileSystem.LocalStorage.GetFolder(PendingLogsFolderName).GetFiles("*", SearchOption.AllDirectories);
                    if (files != null && files.Count > 0)
                    {
                        // Newest first, so the running total keeps the latest files. Once the
                        // total reaches the cap, that file and every older one are deleted: with a
                        // 100 MB cap and files of 60, 30, 20 and 5 million bytes, the totals 60,
                        // 90, 110 and 115 delete the last two.
                        var filesOrderedByLatest = files.OrderByDescending(f => f.FileInfo.CreationTimeUtc);
                        // ToList takes a snapshot before any deletions happen.
                        foreach (var file in filesOrderedByLatest.ToList())
                        {
                            currentStorageSize += file.FileInfo.Length;
                            if (currentStorageSize >= maxFileSizeLimit)
                            {
                                //Deleting old log files
                                Log.Verify(LogEnum.C0796, file.Name);
                                this.fileServices.DeleteFile(file.FullPath);
                            }
                        }
                    }
                }
                catch (IOException ioe)
                {
                    Log.Exception("Failed to delete file", ioe);
                }
            }
        }
    }

    /// <summary>
    /// Create new local log file
    /// </summary>
    public string WriteNewFile()
    {
        var timeStampUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The name is built from Unix seconds as app<seconds>.log; nothing on disk is created
        // here.
        var newLogFilePath = System.IO.Path.Combine(this.pendingLogsFolderPath, $"{LogFileNamePrefix}{timeStampUnix}{LogFileExtension}");
        this.totalBytesWrittenToMostRecentFile = 0;
        this.currentLogNumFiles++;

        return newLogFilePath;
    }

    /// <summary>
    /// Builds the zip in memory with one entry per file, stored under the file's own name with its
    /// raw bytes; returns null on an IOException.
    /// </summary>
    private byte[] ZipLogFileContent(IList<IFile> selectedFilesForZipping)
    {
        byte[] b = null;
        try
        {
            using var outStream = new MemoryStream();
            // leaveOpen is true so outStream outlives the archive. The archive must be disposed
            // before ToArray so that the zip's central directory gets written.
            using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
            {
                if (selectedFilesForZipping != null)
                {
                    foreach (var logFile in selectedFilesForZipping)
                    {
                        var fileInArchive = archive.CreateEntry(logFile.Name, CompressionLevel.Optimal);
                        using var entryStream = fileInArchive.Open();
                        using var streamWriter = new BinaryWriter(entryStream, new UTF8Encoding(false));
                        var bytes = System.IO.File.ReadAllBytes(logFile.FullPath);
                        streamWriter.Write(bytes);
                    }
                }
            }

            b = outStream.ToArray();
        }
        catch (IOException ioe)
        {
            Log.Exception("Error while trying to convert a file to byte array", ioe);
        }

        return b;
    }

    /// <summary>
    /// Thread body: restores current-file state from disk, then blocks until an entry arrives. It
    /// writes that entry, plus up to nine more already waiting, as a single append.
    /// </summary>
    private void FlushLogsToFiles()
    {
        this.InitializingCachingParameters();
        while (true) // Keep looping until app terminated
        {
            // Try and take the next log
            var hasValue = this.persistenceQueue.TryTake(out var nextLog, Timeout.Infinite);

            if (hasValue)
            {
                var message = this.CreateMessageWithEncryptedArgs(nextLog);
                // Sizes are counted as UTF-8 bytes of the message text, the unit compared against
                // FileSize.
                var bytesToWrite = Encoding.UTF8.GetByteCount(message);
                var logsToWrite = new List<string>() { message };
                while (this.persistenceQueue.Count > 0 && logsToWrite.Count < 10)
                {
                    var nextLogToWrite = this.persistenceQueue.Take();
                    message = this.CreateMessageWithEncryptedArgs(nextLogToWrite);
                    bytesToWrite += Encoding.UTF8.GetByteCount(message);
                    logsToWrite.Add(message);
                }

                try
                {
                    // The lock keeps zipping and cleanup from reading or resetting the file state
                    // in the middle of an append.
                    lock (this.locker)
                    {
                        this.mostRecentFileFullPath = this.GetFileNameToWrite(bytesToWrite);

                        if (this.mostRecentFileFullPath != null)
                        {
                            this.fileServices.AppendToFile(this.mostRecentFileFullPath, logsToWrite);
                            this.totalBytesWrittenToMostRecentFile += bytesToWrite;
                        }
                        else
                        {
                            Log.Error(LogEnum.C1262, this.mostRecentFileFullPath);
                        }
                    }
                }
                catch (IOException ioe)
                {
                    // Reloads file state from disk after a failed write; the batch in hand is
                    // dropped, not re-queued.
                    this.InitializingCachingParameters();
                    Log.Exception("Error writing logs to file", ioe);
                }
            }
        }
        // ReSharper disable once FunctionNeverReturns
    }

    /// <summary>
    /// Takes the newest app* file in the top folder by creation time as the current file, using its
    /// length as bytes written and the count of matches as the file count. When no file matches,
    /// all three fields are reset so the first write starts a new file.
    /// </summary>
    private void InitializingCachingParameters()
    {
        try
        {
            IFile mostRecentFile = default;
            var fileDirectory = this.fileServices.LocalStorage.GetFolder(PendingLogsFolderName).GetFiles("app*", SearchOption.TopDirectoryOnly);
            if (fileDirectory != null && fileDirectory.Any())
            {
                //sorting
                mostRecentFile = fileDirectory.OrderByDescending(x => x.FileInfo.CreationTimeUtc).ToArray()?[0];
            }

            if (mostRecentFile != null)
            {
                this.mostRecentFileFullPath = mostRecentFile.FullPath;
                this.totalBytesWrittenToMostRecentFile = mostRecentFile.FileInfo.Length;
                this.currentLogNumFiles = fileDirectory.Count;
            }
            else
            {
                this.mostRecentFileFullPath = string.Empty;
                this.totalBytesWrittenToMostRecentFile = 0;
                this.currentLogNumFiles = 0;
            }
        }
        catch (FileNotFoundException fnfex)
        {
            Log.Exception("Exception encountered while getting log file", fnfex);
        }
        catch (IOException ioe)
        {
            Log.Exception("Exception encountered while getting log file", ioe);
        }
    }

    /// <summary>
    /// Builds "prefix: message" and appends "%" plus the encoded args only when EncryptLogArgs
    /// returns non-empty text.
    /// </summary>
    private string CreateMessageWithEncryptedArgs(LogEntry logEntry)
    {
        string privateMsgWithEncryptedArgs = logEntry.GeneratePrefixMessage();
        privateMsgWithEncryptedArgs += ": " + logEntry.Message;

        //First post token to indicate the start of encrypted private args.
        string logArgs = EncryptLogArgs(logEntry); //encryption
        if (!string.IsNullOrEmpty(logArgs))
        {
            privateMsgWithEncryptedArgs += "%" + logArgs;
        }

        return privateMsgWithEncryptedArgs;
    }

    private string EncryptLogArgs(LogEntry logEntry)
    {
        var encryptedMsg = string.Empty;

        //Encode log args
        if (logEntry.Args?.Length > 0)
        {
            // Args become a JSON object keyed by position with string values, and nulls are
            // written as n/a: args ("x", null) give {"0":"x","1":"n/a"}.
            encryptedMsg = JsonConvert.SerializeObject(
                logEntry.Args.Select((value, index) => new { index, value })
                .ToDictionary(wrapper => wrapper.index, wrapper => wrapper.value?.ToString() ?? "n/a"),
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

            //Encrypt log args, except for debug logs
            if (logEntry.Level != LogLevel.Debug)
            {
                // Non-debug entries are AES-encrypted and Base64-encoded. A null result leaves
                // null, so the message gets no "%" part.
                var result = ServiceUtil.Get<ISecurity>().AesEncrypt(KeyStorage.Biometric, "AliasAesExternal", encryptedMsg.Utf8Encode());
                encryptedMsg = result?.EncryptedBytes?.Base64Encode();
            }
        }

        return encryptedMsg;
    }

    /// <summary>
    /// Returns a new path when no file is tracked or when the batch would pass FileSize; otherwise
    /// it reuses the current file. For example, 1,023,000 bytes written plus a 2,000-byte batch is
    /// 1,025,000, which is over 1,024,000, so cleanup runs first and a new path is made.
    /// </summary>
    private string GetFileNameToWrite(long bytesToWrite)
    {
        string fileName;
        if (this.currentLogNumFiles == 0)
        {
            //Create new file when there is no log file exist
            fileName = this.WriteNewFile();
        }
        else if (this.totalBytesWrittenToMostRecentFile + bytesToWrite > this.FileSize)
        {
            //Or create new file when there is no log file with reach the max size after newly written logs
            this.CheckStorageSpaceAndCleanUpIfNeeded();
            fileName = this.WriteNewFile();
        }
        else
        {
            fileName = this.mostRecentFileFullPath;
        }

        return fileName;
    }

    private string GetStartAndEndRangeTimeStamp(IList<IFile> selectedFilesForZipping)
    {
        // The last entry of the newest file may be empty because of a trailing newline; the branch
        // below handles that case.
        var lastLogArray = System.IO.File.ReadAllText(selectedFilesForZipping[selectedFilesForZipping.Count - 1].FullPath).Split(Environment.NewLine);
        var lastLine = lastLogArray[lastLogArray.Length - 1];
        var firstLogArray = System.IO.File.ReadAllText(selectedFilesForZipping[0].FullPath)?.Split(Environment.NewLine);
        var firstFileContent = firstLogArray?.FirstOrDefault();
        var startTime = string.Empty;
        long startTimeUnix = 0;
        long endTimeUnix = 0;
        // Start and end times come from the text before the first "[" on the first line of the
        // oldest file and on the last non-empty line of the newest file. A line without "[" leaves
        // its time at 0.
        if (!string.IsNullOrEmpty(firstFileContent) && firstFileContent.Length > 0 && firstFileContent.Contains("[", StringComparison.InvariantCulture))
        {
            startTime = firstFileContent.Substring(0, firstFileContent.IndexOf("[", StringComparison.InvariantCulture));
        }

        var lastLogLine = string.Empty;

        if (!string.IsNullOrEmpty(lastLine))
        {
            lastLogLine = lastLine;
        }
        else if (lastLogArray.Length > 1)
        {
            lastLogLine = lastLogArray[lastLogArray.Length - 2];
        }

        var endTime = string.Empty;
        if (!string.IsNullOrEmpty(lastLogLine) && lastLogLine.Length > 0 && lastLogLine.Contains("[", StringComparison.InvariantCulture))
        {
            endTime = lastLogLine.Substring(0, lastLogLine.IndexOf("[", StringComparison.InvariantCulture));
        }

        try
        {
            if (!string.IsNullOrEmpty(startTime))
            {
                startTimeUnix = DateTimeOffset.Parse(startTime, CultureInfo.InvariantCulture).ToUnixTimeSeconds();
            }

            if (!string.IsNullOrEmpty(endTime))
            {
                endTimeUnix = DateTimeOffset.Parse(endTime, CultureInfo.InvariantCulture).ToUnixTimeSeconds();
            }

            // The result is start_end.zip in Unix seconds, and it is stored in the field as well
            // as returned.
            this.zipFileName = $"{startTimeUnix}_{endTimeUnix}.zip";
        }
        catch (FormatException fe)
        {
            Log.Exception("Error with the date format", fe);
            // On an unparsable time, the name falls back to 0 and the current time in
            // milliseconds.
            this.zipFileName = $"{0}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.zip";
        }

        return this.zipFileName;
    }
}
