/*
 * Turns session record requests into encrypted, signed payloads, keeps them as encrypted files
 * listed in a local queue table, and uploads them later through the injected upload service.
 * Enqueuing builds the payload (content encrypted with a one-time AES key, that key and a hash
 * wrapped with an EC key, the whole signed). It then encrypts the result again with an internal
 * key, writes it to disk and inserts a SessionRecordEntry. Uploads, retries, dequeues and deletes
 * share one binary semaphore, so only one of them touches the queue table and files at a time.
 * Initialize must run before any upload, because the private upload overload calls the service it
 * stores.
 */
using Cytebex.Core.Event;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.File;
using Cytebex.Platform.Security;
using Cytebex.Platform.Web;
using Cytebex.Shared.Data;
using Cytebex.Shared.LogUploadService;
using Cytebex.Shared.MerlinDotNetService;
using Cytebex.Shared.SessionRecordService.Data;
using Cytebex.Shared.Utilities;
using Newtonsoft.Json;
using Cytebex.Core.Data;

namespace Cytebex.Shared.SessionRecordService
{
    /// <summary>
    /// Service for queuing and uploading new session records
    /// </summary>
    public class SessionRecordService : ISessionRecordService
    {
        /// <summary>
        /// Position of the encrypted hash in the EC encryption result; it is 1 because the hash is
        /// the second array passed to EcEncrypt, after the AES key.
        /// </summary>
        private const int EncryptionResultHashIndex = 1;

        /// <summary>
        /// PublicationOnly lets racing threads each build an instance, but only one of them is
        /// published and returned by SharedInstance.
        /// </summary>
        private static Lazy<ISessionRecordService> instance = new Lazy<ISessionRecordService>(() => { return new SessionRecordService(); }, LazyThreadSafetyMode.PublicationOnly);
        /// <summary>
        /// Binary lock around queue table and file changes; SemaphoreSlim is not re-entrant, so
        /// code holding it calls only the private helpers and never a public method that waits on
        /// it again.
        /// </summary>
        private readonly SemaphoreSlim sessionRecordSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Read before the semaphore is taken, so a second retry call returns false at once instead
        /// of queuing behind a running retry.
        /// </summary>
        private volatile bool sessionRecordRetryInProgress = false;

        /// <summary>
        /// Set by Initialize; the private upload overload dereferences it, so uploading before
        /// Initialize fails.
        /// </summary>
        private IMerlinDotNet merlinDotNetService;

        /// <summary>
        /// Gets a shared instance of the SessionRecordService
        /// </summary>
        public static ISessionRecordService SharedInstance { get { return instance.Value; } }

        /// <summary>
        /// Gets the number of pending session record uploads
        /// </summary>
        public int PendingSessionRecordCount
        {
            get
            {
                // Reads the table without taking the semaphore, so the count can change while a
                // retry or dequeue runs.
                return Repository.Get<ISessionRecordDAO>().GetAllPendingSessionRecordEntries().Count();
            }
        }

        /// <summary>
        /// Initializes the SessionRecordService
        /// </summary>
        /// <param name="merlinDotNetService">Provides multiple authenticated Azure functions</param>
        public void Initialize(IMerlinDotNet merlinDotNetService)
        {
            // Stores the upload dependency first so later uploads can use it.
            this.merlinDotNetService = merlinDotNetService;

            // Reset the ReadyToSend flag on all of the session record entries when SessionRecordService is initialized.
            ISessionRecordDAO sessionRecordDAO = Repository.Get<ISessionRecordDAO>();

            // Every stored entry becomes eligible for upload, including those enqueued with
            // ReadyToSend false, so a deferred record is held back only until the next Initialize.
            foreach (SessionRecordEntry sessionRecordEntry in sessionRecordDAO.GetAllSessionRecordEntries())
            {
                if (!sessionRecordEntry.ReadyToSend)
                {
                    sessionRecordEntry.ReadyToSend = true;
                }
            }

            // One save call persists all the flags changed in the loop above.
            sessionRecordDAO.SaveAsync();
        }

        /// <summary>
        /// Enqueue a new session record for upload
        /// </summary>
        /// <param name="sessionRecordUploadRequest">The action required to upload a session record</param>
        public bool EnqueueSessionRecord(SessionRecordUploadRequest sessionRecordUploadRequest)
        {
            // Validate input
            if ((sessionRecordUploadRequest == null) || !sessionRecordUploadRequest.IsValid())
            {
                // An invalid or null request writes nothing to disk and adds no queue row.
                Log.Error(LogEnum.C1170, nameof(EnqueueSessionRecord), sessionRecordUploadRequest);

                return false;
            }

            // Encrypt & write the session record to local storage
            string fileName = sessionRecordUploadRequest.RecordId + "_" + sessionRecordUploadRequest.SessionRecordTimestamp.ToUnixTimeMilliseconds() + ".json";
            // Null here means encryption, validation or signing failed, which was already logged
            // inside the helpers.
            SessionRecordPayloadWrapper fileUploadPayload = CreateFileUploadPayload(sessionRecordUploadRequest);

            if (fileUploadPayload != null)
            {
                // Returns a path relative to local storage, or null if serialization, encryption
                // or the write failed; in that case no queue row is created.
                string storedSessionRecordFilePath = EncryptAndWriteToLocalStorage(fileName, fileUploadPayload);

                // The file is written before the row is inserted, so each queued row points at a
                // file that existed at enqueue time. For RecordId "r1" and a timestamp 1000 ms
                // after the Unix epoch, the file name is "r1_1000.json".
                if (storedSessionRecordFilePath != null)
                {
                    // Create a SessionRecordEntry for local storage and queue it for upload
                    SessionRecordEntry sessionRecordEntry = new SessionRecordEntry()
                    {
                        WorkflowId = sessionRecordUploadRequest.WorkflowId,
                        RecordId = sessionRecordUploadRequest.RecordId,
                        FileName = fileName,
                        FilePath = storedSessionRecordFilePath,
                        Timestamp = sessionRecordUploadRequest.SessionRecordTimestamp,
                        LastSentTimestamp = null,
                        ReadyToSend = sessionRecordUploadRequest.ReadyToSend,
                    };

                    Log.Info(LogEnum.C0687, nameof(EnqueueSessionRecord), sessionRecordEntry);

                    // Insert and Save run without the semaphore, unlike the other queue changes in
                    // this class.
                    ISessionRecordDAO sessionRecordDAO = Repository.Get<ISessionRecordDAO>();

                    sessionRecordDAO.Insert(sessionRecordEntry);
                    sessionRecordDAO.Save();

                    return true;
                }
            }

            // Reached when the payload could not be built or the file could not be written.
            return false;
        }

        /// <summary>
        /// Dequeue an existing session record of the specified type from upload
        /// </summary>
        /// <param name="recordId">Record ID of the session record to dequeue from the upload queue</param>
        public void DequeueSessionRecord(string recordId)
        {
            Log.Info(LogEnum.C0683, nameof(DequeueSessionRecord), recordId);

            // Delete the session record from the local DB and file system
            try
            {
                // Blocking wait; DeleteSessionRecordEntry is called directly because
                // DequeueSessionRecord itself holds the lock.
                this.sessionRecordSemaphore.Wait();

                // False when no row has the given record id; that case is only logged, not
                // reported to the caller.
                bool deleted = DeleteSessionRecordEntry(recordId);

                if (deleted)
                {
                    Log.Verify(LogEnum.C0684, nameof(DequeueSessionRecord), recordId);
                }
                else
                {
                    Log.Verify(LogEnum.C0713, nameof(DequeueSessionRecord), recordId);
                }
            }
            finally
            {
                this.sessionRecordSemaphore.Release();
            }
        }

        /// <summary>
        /// Upload a session record immediately
        /// </summary>
        /// <param name="recordId">Record ID of the session record to upload immediately</param>
        public async Task<bool> UploadSessionRecordAsync(string recordId)
        {
            // Public entry point for a single record; the lock is held for the whole upload, so it
            // also waits for any retry pass in progress.
            ISessionRecordDAO sessionRecordDAO = Repository.Get<ISessionRecordDAO>();

            try
            {
                // Acquired inside the try, so the finally block releases it on every exit path,
                // including exceptions thrown during the upload.
                await this.sessionRecordSemaphore.WaitAsync().ConfigureAwait(false);

                // An unknown record id skips the upload and returns false.
                SessionRecordEntry sessionRecordEntry = sessionRecordDAO.GetSessionRecordEntry(recordId);

                if (sessionRecordEntry != null)
                {
                    // Mark this session record as ready to send before uploading it directly.
                    SetReadyToSend(recordId);

                    // Calls the private overload, which takes no lock, because this method already
                    // holds the semaphore.
                    return await this.UploadSessionRecordAsync(sessionRecordEntry).ConfigureAwait(false);
                }
            }
            finally
            {
                this.sessionRecordSemaphore.Release();
            }

            return false;
        }

        /// <summary>
        /// Retry pending session record uploads
        /// </summary>
        public async Task<bool> RetryPendingSessionRecordUploadsAsync()
        {
            // Returning false here also reads to callers as not all records sent.
            if (this.sessionRecordRetryInProgress)
            {
                Log.Debug(LogEnum.C1307, nameof(RetryPendingSessionRecordUploadsAsync));

                return false;
            }

            Log.Debug(LogEnum.C0674, nameof(RetryPendingSessionRecordUploadsAsync));

            ISessionRecordDAO sessionRecordDAO = Repository.Get<ISessionRecordDAO>();

            bool allSessionRecordsSent = true;

            try
            {
                // The flag is set only after the lock is held and is cleared in finally, so it
                // marks the time this method holds the queue.
                await this.sessionRecordSemaphore.WaitAsync().ConfigureAwait(false);

                this.sessionRecordRetryInProgress = true;

                // The pending list and its count are taken once; entries deleted by successful
                // uploads during the loop are not counted again.
                var pendingSessionRecordEntries = sessionRecordDAO.GetAllPendingSessionRecordEntries();
                var pendingSessionRecordCount = pendingSessionRecordEntries.Count();

                if (pendingSessionRecordCount > 0)
                {
                    Log.Info(LogEnum.C0677, nameof(RetryPendingSessionRecordUploadsAsync), pendingSessionRecordCount);
                }
                else
                {
                    Log.Debug(LogEnum.C0677, nameof(RetryPendingSessionRecordUploadsAsync), pendingSessionRecordCount);
                }

                int sentCount = 0;
                // Entries are tried in list order; each success deletes its row and file inside
                // the private upload overload.
                for (int index = 0; index < pendingSessionRecordCount; index++)
                {
                    // Uses the private overload so the held semaphore is not requested again.
                    if (await UploadSessionRecordAsync(pendingSessionRecordEntries.ElementAt(index)).ConfigureAwait(false))
                    {
                        sentCount++;
                    }
                    else
                    {
                        allSessionRecordsSent = false;

                        // Stops early only after a failure, when more entries remain and the
                        // device reports offline. With 5 pending entries, if entry 2 fails while
                        // offline the loop breaks and the summary reports 1 of 5 sent; a failure
                        // on the last entry never checks connectivity.
                        if (((index + 1) < pendingSessionRecordCount) && (ServiceUtil.Get<IConfiguration>().GetConnectivityStatus(false) == ConnectivityStatus.Offline))
                        {
                            Log.Info(LogEnum.C0822, nameof(RetryPendingSessionRecordUploadsAsync));

                            // Stop retrying the remaining session records while offline
                            break;
                        }
                    }
                }

                if (pendingSessionRecordCount > 0)
                {
                    Log.Info(LogEnum.C0823, nameof(RetryPendingSessionRecordUploadsAsync), sentCount, pendingSessionRecordCount);
                }
            }
            finally
            {
                // Cleared before the release so a caller that next gets the lock sees no retry
                // running.
                this.sessionRecordRetryInProgress = false;

                this.sessionRecordSemaphore.Release();
            }

            // True also when nothing was pending, since the flag starts true and only a failed
            // upload clears it.
            return allSessionRecordsSent;
        }

        /// <summary>
        /// Gets the count of the entries in SessionRecordService queue.
        /// </summary>
        public int GetQueueDepthCount()
        {
            try
            {
                // Waits for any upload or delete so the count reflects a settled table.
                this.sessionRecordSemaphore.Wait();

                // Counts every entry, including ones not yet ready to send, unlike
                // PendingSessionRecordCount.
                int sessionRecordCount = Repository.Get<ISessionRecordDAO>().GetAllSessionRecordEntries().Count();

                Log.Info(LogEnum.C0685, nameof(GetQueueDepthCount), sessionRecordCount);

                return sessionRecordCount;
            }
            finally
            {
                this.sessionRecordSemaphore.Release();
            }
        }

        /// <summary>
        /// Deletes all available session records
        /// </summary>
        public void DeleteAllSessionRecords()
        {
            Log.Info(LogEnum.C0680, nameof(DeleteAllSessionRecords));

            // Delete the session records from the local DB and file system
            ISessionRecordDAO sessionRecordDAO = Repository.Get<ISessionRecordDAO>();

            IFileSystem iFileSystem = ServiceUtil.Get<IFileSystem>();

            try
            {
                // Held while files and rows are removed so no upload reads an entry whose file is
                // being deleted.
                this.sessionRecordSemaphore.Wait();

                // A file that cannot be deleted is logged and skipped; the loop goes on with the
                // next entry.
                foreach (SessionRecordEntry sessionRecordEntry in sessionRecordDAO.GetAllSessionRecordEntries())
                {
                    try
                    {
                        // FilePath is stored relative to local storage, so it is joined back to
                        // the root; Path.Combine returns FilePath unchanged if it is already
                        // absolute.
                        iFileSystem.DeleteFile(Path.Combine(iFileSystem.LocalStorage.FullPath, sessionRecordEntry.FilePath));
                    }
                    catch (System.IO.IOException ioexception)
                    {
                        Log.Exception("Failed to delete file.", ioexception);
                    }
                }

                // All rows are removed even when some file deletions failed, so those files are no
                // longer listed in the queue table.
                sessionRecordDAO.DeleteAll();
                sessionRecordDAO.Save();
            }
            finally
            {
                this.sessionRecordSemaphore.Release();
            }

            Log.Info(LogEnum.C0681, nameof(DeleteAllSessionRecords));
        }

        /// <summary>
        /// Creates payload for file upload
        /// </summary>
        /// <param name="sessionRecordUploadRequest">The action required to create the payload</param>
        /// <returns>The session record payload wrapper object</returns>
        private SessionRecordPayloadWrapper CreateFileUploadPayload(SessionRecordUploadRequest sessionRecordUploadRequest)
        {
            // Stays null when the inner payload is null or invalid, which makes
            // EnqueueSessionRecord return false.
            SessionRecordPayloadWrapper fileUploadPayloadWrapper = null;

            SessionRecordPayload sessionRecordPayload = CreateSessionRecordPayload(sessionRecordUploadRequest);

            // The inner payload is checked again before wrapping; only a valid payload is
            // serialized and signed.
            if ((sessionRecordPayload != null) && sessionRecordPayload.IsValid())
            {
                fileUploadPayloadWrapper = CreateSessionRecordPayloadWrapper(sessionRecordPayload);
            }
            else
            {
                Log.Error(LogEnum.C1179, nameof(CreateFileUploadPayload));
            }

            return fileUploadPayloadWrapper;
        }

        /// <summary>
        /// Creates a session record payload object
        /// </summary>
        /// <param name="sessionRecordUploadRequest">The action required to create the session record payload object</param>
        /// <returns>The session record payload object</returns>
        private SessionRecordPayload CreateSessionRecordPayload(SessionRecordUploadRequest sessionRecordUploadRequest)
        {
            // Encrypt session record content
            ISecurity iSecurity = ServiceUtil.Get<ISecurity>();

            SessionRecordPayload sessionRecordPayload = null;

            try
            {
                // Encrypt session record content using an one-time AES key
                OneTimeEncryptionResult aesEncryptionResult = iSecurity.AesEncrypt(KeyStorage.Temporary, null, sessionRecordUploadRequest.SessionRecordContent) as OneTimeEncryptionResult;

                // The one-time key is only kept in EC-encrypted form in the payload; the plain
                // content is sent encrypted with it.
                byte[] aesKey = aesEncryptionResult.Key;
                byte[] encryptedContent = aesEncryptionResult.EncryptedBytes;

                // Compute SHA256 hash of the session record content 
                byte[] hashValue = iSecurity.ComputeSHA256Hash(encryptedContent);

                // Encrypt AES key and SHA256 hash value of the session record content with EC public key using Diffie–Hellman key exchange
                EcEncryptionResult ecEncryptionResult = iSecurity.EcEncrypt("AliasAppEcKeyPair", "AliasMerlinDotNetAuthPublicKey", new byte[][] { aesKey, hashValue });

                // Set session record file name based on session record timestamp & device serial number
                string sessionRecordFileName = sessionRecordUploadRequest.SerialNumber + "_" + sessionRecordUploadRequest.SessionRecordTimestamp.ToUnixTimeMilliseconds() + ".zip";

                // Create session record payload with encrypted session record content
                sessionRecordPayload = new SessionRecordPayload()
                {
                    AzureId = sessionRecordUploadRequest.AzureId,
                    UserRecordId = sessionRecordUploadRequest.UserRecordId,
                    FileName = sessionRecordFileName,
                    WorkflowId = sessionRecordUploadRequest.WorkflowId,
                    PayloadLabel = sessionRecordUploadRequest.UploadPayloadLabel,
                    RecordId = sessionRecordUploadRequest.RecordId,
                    TransmissionKey = ecEncryptionResult.EncryptedData[SharedConstants.EncryptionResultKeyIndex].Base64Encode(),
                    RandomSeed = ecEncryptionResult.RandomSeed.Base64Encode(),
                    PayloadHashValue = ecEncryptionResult.EncryptedData[EncryptionResultHashIndex].Base64Encode(),
                    PatientAppIdentityRecord = sessionRecordUploadRequest.PatientAppIdentityRecord,
                    Payload = encryptedContent.Base64Encode(),
                };

                // Validate session record payload
                if (!sessionRecordPayload.IsValid())
                {
                    Log.Error(LogEnum.C1178, nameof(CreateSessionRecordPayload));

                    // An invalid payload is logged and discarded so no file is written for it.
                    sessionRecordPayload = null;
                }
                else
                {
                    Log.Info(LogEnum.C1309, nameof(CreateSessionRecordPayload), sessionRecordPayload.ToString());
                }
            }
            catch (EncryptionException encryptionEx)
            {
                // Encryption and disposed-object failures return null and are logged; other
                // exception types are not caught here.
                Log.Exception("Error creating encrypted session record payload", encryptionEx);

                return null;
            }
            catch (ObjectDisposedException objectDisposedEx)
            {
                Log.Exception("Error creating encrypted session record payload", objectDisposedEx);

                return null;
            }

            return sessionRecordPayload;
        }

        /// <summary>
        /// Creates a payload object for file upload
        /// </summary>
        /// <param name="sessionRecordPayload">The session record payload object</param>
        /// <returns>The session record payload wrapper object</returns>
        private SessionRecordPayloadWrapper CreateSessionRecordPayloadWrapper(SessionRecordPayload sessionRecordPayload)
        {
            // Serialize, encode & sign payload
            ISecurity iSecurity = ServiceUtil.Get<ISecurity>();

            try
            {
                // The payload JSON is UTF-8 encoded and then Base64 encoded, so EncodedContent is
                // a Base64 string.
                string encodedContent = JsonConvert.SerializeObject(sessionRecordPayload).Utf8Encode().Base64Encode();
                // The signature covers the UTF-8 bytes of that Base64 string, not the raw JSON, so
                // a verifier must sign-check EncodedContent exactly as sent.
                string signature = iSecurity.Sign("AliasAppEcKeyPair", encodedContent.Utf8Encode()).Base64Encode();

                // RecordId is copied outside the encoded content so the wrapper can be identified
                // without decoding it.
                return new SessionRecordPayloadWrapper()
                {
                    EncodedContent = encodedContent,
                    RecordId = sessionRecordPayload.RecordId,
                    Signature = signature,
                };
            }
            catch (JsonException jsonEx)
            {
                Log.Exception("Failed to serialize session record payload", jsonEx);

                // Serialization and null-signature failures return null, which
                // EnqueueSessionRecord treats as a failed enqueue.
                return null;
            }
            catch (ArgumentNullException argEx)
            {
                Log.Exception("Generated signature was null", argEx);

                return null;
            }
        }

        /// <summary>
        /// Encrypts & writes the payload to local storage
        /// </summary>
        /// <param name="fileName">The file name of the session record</param>
        /// <param name="fileUploadPayload">The session record payload object</param>
        /// <returns>The file path for the encrypted payload written</returns>
        private string EncryptAndWriteToLocalStorage(string fileName, SessionRecordPayloadWrapper fileUploadPayload)
        {
            // An incomplete wrapper is rejected before anything is serialized or written.
            if (!fileUploadPayload.IsValid())
            {
                Log.Error(LogEnum.C1171, nameof(EncryptAndWriteToLocalStorage));

                return null;
            }

            IFileSystem iFileSystem = ServiceUtil.Get<IFileSystem>();
            ISecurity iSecurity = ServiceUtil.Get<ISecurity>();

            try
            {
                // Encrypt the serialized payload file using an internal AES key
                string serializedPayload = JsonConvert.SerializeObject(fileUploadPayload);
                // Uses the persistent internal key under the alias "AliasAesInternal", the same
                // alias DecryptAndLoadFromLocalStorage uses, so files can be read back across
                // launches.
                EncryptionResult fileEncryptionResult = iSecurity.AesEncrypt(KeyStorage.Internal, "AliasAesInternal", serializedPayload?.Utf8Encode());

                // A null or invalid result is logged and returns null, so nothing is written.
                if ((fileEncryptionResult == null) || !fileEncryptionResult.IsValid())
                {
                    Log.Info(LogEnum.C1182, nameof(this.EncryptAndWriteToLocalStorage));

                    return null;
                }

                // Write the encrypted payload file to local Session Records folder
                string absoluteFilePath = iFileSystem.WriteSR(FileSystem.SessionRecordsFolderName, fileName, fileEncryptionResult.EncryptedBytes);

                // The stored path is made relative to local storage so it can be joined back to
                // the storage root when the file is read or deleted.
                return this.GetAppRelativeFilePath(absoluteFilePath);
            }
            catch (JsonException jsonEx)
            {
                Log.Exception("Failed to serialize file upload payload", jsonEx);

                return null;
            }
            catch (EncryptionException encryptionEx)
            {
                Log.Exception("Failed to encryption", encryptionEx);

                return null;
            }
        }

        /// <summary>
        /// Decrypts & loads a file at the specified file path from local storage
        /// </summary>
        /// <param name="fileName">The target file name</param>
        /// <returns>The decrypted payload content</returns>
        private byte[] DecryptAndLoadFromLocalStorage(string fileName)
        {
            // Read the encrypted content from the specified file
            string absoluteFilePath = Path.Combine(ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath, fileName);

            byte[] decryptedContent = null;

            try
            {
                // The fileName argument is the relative FilePath stored in the entry, joined here
                // to the storage root.
                byte[] encryptedContent = ServiceUtil.Get<IFileSystem>().ReadAllBytes(absoluteFilePath);

                // A null read is logged, and the method returns null the same way as a read or
                // decryption exception.
                if (encryptedContent != null)
                {
                    // Decrypt the file content with an internal AES key
                    decryptedContent = ServiceUtil.Get<ISecurity>().AesDecrypt(KeyStorage.Internal, "AliasAesInternal", encryptedContent);

                    Log.Debug(LogEnum.C0676, nameof(DecryptAndLoadFromLocalStorage));
                }
                else
                {
                    Log.Error(LogEnum.C1175, nameof(DecryptAndLoadFromLocalStorage), fileName);
                }
            }
            catch (IOException ioEx)
            {
                // IO and decryption failures are logged and give null; the upload code then
                // deletes the entry instead of retrying it.
                Log.Exception("Error loading session record from local storage", ioEx);
            }
            catch (DecryptionException decryptionEx)
            {
                Log.Exception("Error loading session record from local storage", decryptionEx);
            }

            // Plain bytes of the serialized wrapper JSON, or null on any handled failure.
            return decryptedContent;
        }

        /// <summary>
        /// Gets the app relative file path given an absolute file path
        /// </summary>
        /// <param name="absoluteFilePath">The absolute file path</param>
        private string GetAppRelativeFilePath(string absoluteFilePath)
        {
            // Null or empty input gives null, which EncryptAndWriteToLocalStorage passes back so
            // no queue row is created.
            if (string.IsNullOrEmpty(absoluteFilePath))
            {
                Log.Error(LogEnum.C1172, nameof(GetAppRelativeFilePath));

                return null;
            }

            string appRelativeFilePath = absoluteFilePath;

            string localStorageFullPath = ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath;

            // A path outside local storage is returned unchanged as an absolute path.
            if (appRelativeFilePath.Contains(localStorageFullPath, StringComparison.InvariantCulture))
            {
                // The extra 1 skips the separator after the root. With root "/data/app" and path
                // "/data/app/SessionRecords/r1_1000.json", the start index is 0 + 9 + 1 = 10,
                // giving "SessionRecords/r1_1000.json".
                int appRelativeFilePathStartIndex = absoluteFilePath.IndexOf(localStorageFullPath, StringComparison.InvariantCulture) + localStorageFullPath.Length + 1;

                // Takes everything after the root and its separator, the form stored in FilePath.
                appRelativeFilePath = absoluteFilePath.Substring(appRelativeFilePathStartIndex);
            }

            // Relative when the path was under local storage, otherwise the absolute path as
            // given.
            return appRelativeFilePath;
        }

        /// <summary>
        /// Sets ReadyToSend to true in session record entry
        /// </summary>
        /// <param name="recordId">Session record id</param>
        private void SetReadyToSend(string recordId)
        {
            // Called while the public upload method holds the semaphore; it reads the entry again
            // and saves the change at once.
            ISessionRecordDAO sessionRecordDAO = Repository.Get<ISessionRecordDAO>();

            SessionRecordEntry sessionRecordEntry = sessionRecordDAO.GetSessionRecordEntry(recordId);

            if (sessionRecordEntry != null)
            {
                // A missing entry is ignored and nothing is saved.
                sessionRecordEntry.ReadyToSend = true;

                // The flag is persisted before the upload starts.
                sessionRecordDAO.Save();
            }
        }

        /// <summary>
        /// Uploads a session record to the Merlin.NET service
        /// </summary>
        /// <param name="sessionRecordEntry">The session record entry to send</param>
        private async Task<bool> UploadSessionRecordAsync(SessionRecordEntry sessionRecordEntry)
        {
            bool sent = false;

            // Verify connectivity status
            if (ServiceUtil.Get<IConfiguration>().GetConnectivityStatus(false) == ConnectivityStatus.Offline)
            {
                // Offline returns false and leaves the entry untouched, so it stays queued for a
                // later retry.
                Log.Info(LogEnum.C0821, nameof(UploadSessionRecordAsync));
            }
            else if (sessionRecordEntry.ReadyToSend)
            {
                // Upload runs only for entries flagged ReadyToSend; others are logged as errors
                // and kept.
                Log.Info(LogEnum.C0666, nameof(UploadSessionRecordAsync), sessionRecordEntry);

                Cytebex.Shared.Data.ICloudDAO iCloudDAO = Repository.Get<Cytebex.Shared.Data.ICloudDAO>();

                // A missing app config gives null URLs and a null azureId through the
                // null-conditional reads below.
                AppConfigData appConfig = iCloudDAO.CloudData.AppConfig;

                string azureId = appConfig?.AzureId;

                IWeb iWeb = ServiceUtil.Get<IWeb>();

                // Fetch urls from cloudData
                string secureServerUrl = appConfig?.ServerEnvironmentData?.SecureUrl;
                string fileUploadUrl = appConfig?.ServerEnvironmentData?.FileUpload;

                // Without both URL parts the entry is kept and false is returned.
                if (string.IsNullOrEmpty(secureServerUrl) || string.IsNullOrEmpty(fileUploadUrl))
                {
                    Log.Error(LogEnum.C1416, nameof(UploadSessionRecordAsync), secureServerUrl, fileUploadUrl);

                    return sent;
                }

                // Verify availability of Patient App ID
                if (CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate() == null)
                {
                    // No identity certificate means no upload; the entry stays queued.
                    Log.Error(LogEnum.C1701, nameof(UploadSessionRecordAsync));

                    return sent;
                }

                // Verify if PAIR certificate expired
                if (Repository.Get<CertificateRefreshService.Data.ICertificateRefreshDAO>().CertificateRefreshData.PirCertificateExpired)
                {
                    Log.Error(LogEnum.C1702, nameof(UploadSessionRecordAsync));

                    // Starts a certificate refresh in the background and returns false without
                    // waiting, so a later retry can succeed after the refresh.
                    TaskUtil.FireAndForget(() => ServiceUtil.Get<CertificateRefreshService.ICertificateRefreshService>().RefreshPatientAppIdentityRecordAsync().GetAwaiter().GetResult());

                    return sent;
                }

                // The upload URL is the secure server URL and the file upload path joined as plain
                // strings.
                string absoluteUrlCutFileName = secureServerUrl + fileUploadUrl;
                // Passes an empty parameter array, so no query values are added.
                string url = iWeb.BuildUrl(absoluteUrlCutFileName, new Dictionary<string, string>().ToArray());

                SessionRecordPayloadWrapper sessionRecordPayloadWrapper;

                // The stored file is decrypted with the internal key to recover the wrapper JSON.
                byte[] fileContent = this.DecryptAndLoadFromLocalStorage(sessionRecordEntry.FilePath);

                if (fileContent != null)
                {
                    // Deserialized and then serialized again with null handling set to ignore, so
                    // null properties are left out of the sent JSON.
                    sessionRecordPayloadWrapper = JsonConvert.DeserializeObject<SessionRecordPayloadWrapper>(fileContent.Utf8Decode(), new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

                    // This JSON string is the body passed to the upload call.
                    string payload = JsonConvert.SerializeObject(sessionRecordPayloadWrapper, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

                    // A null azureId concatenates as an empty string, giving a name like
                    // "_r1_1000.json"; otherwise "<azureId>_r1_1000.json".
                    string fileName = azureId + "_" + sessionRecordEntry.FileName;

                    // Only a true result counts as sent; a false result leaves the entry and file
                    // for a later retry.
                    if ((await merlinDotNetService.UploadSessionRecordAsync(url, fileName, payload).ConfigureAwait(false)))
                    {
                        // The timestamp is set only on the in-memory object; the row is deleted
                        // right after.
                        sessionRecordEntry.LastSentTimestamp = DateTimeOffset.UtcNow;

                        sent = true;

                        Log.Debug(LogEnum.C0443, nameof(UploadSessionRecordAsync), sessionRecordEntry.FileName);

                        // Removes the row and file directly, not through DequeueSessionRecord,
                        // because callers of this method already hold the semaphore.
                        this.DeleteSessionRecordEntry(sessionRecordEntry.RecordId);

                        // The event reads RecordId and Timestamp from the in-memory entry, which
                        // is still valid after its row is deleted.
                        ServiceUtil.Get<IEvent>().Publish(new SessionRecordUploadedEvent(new SessionRecordUploadedEventArgs(sessionRecordEntry.RecordId, sessionRecordEntry.Timestamp)));
                    }
                    else
                    {
                        // A failed upload also starts an automatic log upload in the background,
                        // without waiting for it.
                        Log.Error(LogEnum.C1174, nameof(UploadSessionRecordAsync));

                        // Upload logs after upload session records fail
                        TaskUtil.FireAndForget(() => ServiceUtil.Get<ILogUploadService>().UploadAsync(true, UploadType.Automatic).GetAwaiter().GetResult());
                    }
                }
                else
                {
                    // An unreadable or undecryptable file cannot be uploaded, so it is logged
                    // here.
                    Log.Error(LogEnum.C1176, nameof(UploadSessionRecordAsync), sessionRecordEntry.RecordId);

                    // The entry and its file are removed rather than retried, so that record is
                    // not sent.
                    this.DeleteSessionRecordEntry(sessionRecordEntry.RecordId);
                }
            }
            else
            {
                // An entry that is not ready to send is logged and kept in the queue.
                Log.Error(LogEnum.C0691, nameof(UploadSessionRecordAsync), sessionRecordEntry.RecordId);
            }

            // Every path that does not return early ends with one outcome log for the record id.
            if (sent)
            {
                Log.Verify(LogEnum.C0443, nameof(UploadSessionRecordAsync), sessionRecordEntry.RecordId);
            }
            else
            {
                Log.Debug(LogEnum.C0408, nameof(UploadSessionRecordAsync), sessionRecordEntry.RecordId);
            }

            return sent;
        }

        /// <summary>
        /// Deletes the session record entry
        /// </summary>
        /// <param name="recordId">Record ID of the session record entry to delete</param>
        private bool DeleteSessionRecordEntry(string recordId)
        {
            IFileSystem iFileSystem = ServiceUtil.Get<IFileSystem>();

            ISessionRecordDAO sessionRecordDAO = Repository.Get<ISessionRecordDAO>();

            bool sessionRecordDeleted = false;

            // A missing row makes this return false without touching the file system.
            SessionRecordEntry sessionRecordEntry = sessionRecordDAO.GetSessionRecordEntry(recordId);

            if (sessionRecordEntry != null)
            {
                try
                {
                    // The stored relative path is joined to the storage root; a failed file delete
                    // is logged and the row is still removed.
                    iFileSystem.DeleteFile(Path.Combine(iFileSystem.LocalStorage.FullPath, sessionRecordEntry.FilePath));
                }
                catch (IOException ioEx)
                {
                    Log.Exception("Failed to delete file", ioEx);
                }

                // The row is removed and saved even when the file could not be deleted.
                sessionRecordDAO.DeleteSessionRecordEntry(recordId);
                sessionRecordDAO.Save();

                // True means the row existed and was removed, whatever happened to its file.
                sessionRecordDeleted = true;
            }

            return sessionRecordDeleted;
        }
    }
}
