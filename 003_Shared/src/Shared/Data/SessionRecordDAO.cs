using System;
using System.Collections.Generic;
using Cytebex.Core.Data;
using Cytebex.Core.Logging;
using Cytebex.Core.Extensions;

namespace Cytebex.Shared.SessionRecordService.Data
{
    public class SessionRecordDAO : Cytebex.Shared.Data.Properties<List<SessionRecordEntry>>, ISessionRecordDAO
    {
        public override string Key
        {
            get { return "SessionRecordDAO"; }
        }

        /// <summary>Deletes the Session Entry with the given RecordId</summary>
        /// <returns>true if entry removed successfully</returns>
        public bool DeleteSessionRecordEntry(string recordId)
        {
            // Every access to NewObject takes this lock. Callers get copies or new lists and never
            // the stored list itself.
            lock (this)
            {
                // Every stored entry needs a non-null RecordId, because otherwise this lambda
                // throws.
                var sessionEntry = NewObject.Find(entry => entry.RecordId.Equals(recordId, StringComparison.InvariantCulture));
                // If nothing matches, Find returns null, Remove(null) returns false and the list
                // is left unchanged.
                return NewObject.Remove(sessionEntry);
            }
        }

        /// <summary>Deletes all the entries in the DAO</summary>
        public void DeleteAll()
        {
            lock (this)
            {
                NewObject.Clear();
            }
        }

        /// <summary>Gets all the Session chunked entries in chunked DAO</summary>
        /// <returns>List of SessionRecordEntries in DAO</returns>
        public IEnumerable<SessionRecordEntry> GetAllSessionRecordEntries()
        {
            lock (this)
            {
                var sessions = new List<SessionRecordEntry>();
                // Returns a copy, so callers can iterate without holding the lock while Insert or
                // Delete change the list.
                sessions.AddRange(NewObject);
                return sessions;
            }
        }

        /// <summary>Gets all the Session chunked entries ready to send that were never sent or were last sent more than the receipt timeout ago</summary>
        /// <returns>List of SessionRecordEntries in DAO</returns>
        public IEnumerable<SessionRecordEntry> GetAllPendingSessionRecordEntries()
        {
            lock (this)
            {
                const int sessionRecordReceiptTimeoutHours = 24;
                // FindAll returns a new list. An entry that was never sent is pending at once. For
                // example, one last sent 25 h ago is pending again, and one sent 23 h ago is not.
                return NewObject.FindAll(entry => entry.ReadyToSend &&
                        (!entry.LastSentTimestamp.HasValue || (DateTimeOffset.UtcNow.Subtract(entry.LastSentTimestamp.Value) > TimeSpan.FromHours(sessionRecordReceiptTimeoutHours))));
            }
        }

        /// <summary>Gets the entry with the Session sequence</summary>
        /// <returns>SessionRecordEntry with sequence if exists or null</returns>
        public SessionRecordEntry GetSessionRecordEntry(string recordId)
        {
            lock (this)
            {
                return NewObject.Find(entry => entry.RecordId.Equals(recordId, StringComparison.InvariantCulture));
            }
        }

        public void Insert(SessionRecordEntry entry)
        {
            lock (this)
            {
                // SessionRecordEntry does not override Equals, so Remove matches only this same
                // instance. Removing it first moves it to the end instead of adding it twice. A
                // different instance with the same RecordId is still added as a second entry.
                NewObject.Remove(entry);
                NewObject.Add(entry);
            }
        }

        public override string ToString()
        {
            var sessionEntries = string.Format("{0}=", GetType());
            // Works on a locked snapshot. The entries' JSON objects are appended one after another
            // with no separator.
            foreach (var entry in GetAllSessionRecordEntries())
            {
                sessionEntries += Newtonsoft.Json.Linq.JObject.FromObject(entry).ToString();
            }
            return sessionEntries;
        }
    }
}
