using Cytebex.Shared.MerlinDotNetService;
using Cytebex.Shared.SessionRecordService.Data;
using System.Threading.Tasks;

namespace Cytebex.Shared.SessionRecordService;

/// <summary>
/// Call Initialize first, since uploads go through IMerlinDotNet.UploadSessionRecordAsync.
/// EnqueueSessionRecord stores the request, UploadSessionRecordAsync sends one record by id, and
/// DequeueSessionRecord is meant only for after a successful upload.
/// RetryPendingSessionRecordUploadsAsync returns false if any pending record still fails.
/// PendingSessionRecordCount and GetQueueDepthCount are separate members.
/// </summary>
public interface ISessionRecordService
{
    /// <summary>
    /// Expose the pending session record count
    /// </summary>
    int PendingSessionRecordCount { get; }

    /// <summary>
    /// Initializes the Service
    /// </summary>
    /// <param name="merlinDotNetService">MerlinDotNet backend Service</param>
    void Initialize(IMerlinDotNet merlinDotNetService);

    /// <summary>
    /// Enqueues the session record to be uploaded to the server.
    /// </summary>
    /// <param name="sessionRecordUploadRequest">The session record upload request.</param>
    /// <returns> True or False</returns>
    bool EnqueueSessionRecord(SessionRecordUploadRequest sessionRecordUploadRequest);

    /// <summary>
    /// Dequeues the session record file after its successfully uploaded to the server.
    /// </summary>
    /// <param name="recordId">The record identifier.</param>
    void DequeueSessionRecord(string recordId);

    /// <summary>
    /// Uploads the Session Record file to the server.
    /// </summary>
    /// <param name="recordId">Unique database id of the Pending-Manual session record</param>
    /// <returns>True if successful, false otherwise</returns>
    Task<bool> UploadSessionRecordAsync(string recordId);

    /// <summary>
    /// Retry uploading all the pending session records.
    /// </summary>
    /// <returns>True if all pending session records are uploaded successfully, false otherwise</returns>
    Task<bool> RetryPendingSessionRecordUploadsAsync();

        
    /// <summary>
    /// Get the queue depth count.
    /// </summary>
    /// <returns>Session Record Queue Depth Count.</returns>
    int GetQueueDepthCount();

        
    /// <summary>
    /// Delete all session records.
    /// </summary>
    void DeleteAllSessionRecords();
}
