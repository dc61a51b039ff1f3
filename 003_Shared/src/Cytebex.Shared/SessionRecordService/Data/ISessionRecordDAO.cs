using Cytebex.Core.Data;
using Cytebex.Shared.Data;
using System.Collections.Generic;

namespace Cytebex.Shared.SessionRecordService.Data;

/// <summary>
/// Entries are keyed by a string recordId. DeleteSessionRecordEntry reports through its bool
/// whether anything was removed, while DeleteAll reports nothing. Pending entries are read apart
/// from all entries.
/// </summary>
public interface ISessionRecordDAO : IPersistentDAO
{
    /// <summary>
    /// Deletes all.
    /// </summary>
    void DeleteAll();

    /// <summary>
    /// Deletes the session record entry.
    /// </summary>
    /// <param name="recordId">The record identifier.</param>
    bool DeleteSessionRecordEntry(string recordId);

    /// <summary>
    /// Gets the session record entries.
    /// </summary>
    IEnumerable<SessionRecordEntry> GetAllPendingSessionRecordEntries();

    /// <summary>
    /// Gets the session record entries.
    /// </summary>
    IEnumerable<SessionRecordEntry> GetAllSessionRecordEntries();

    /// <summary>
    /// Gets the session record entry.
    /// </summary>
    /// <param name="recordId">The record identifier.</param>
    SessionRecordEntry GetSessionRecordEntry(string recordId);

    /// <summary>
    /// Inserts the specified entry.
    /// </summary>
    /// <param name="entry">The entry.</param>
    void Insert(SessionRecordEntry entry);
}
