/*
 * Event that reports a session record upload, carrying the record id and a timestamp.
 */
using System;
using Cytebex.Core.Event;

namespace Cytebex.Shared.SessionRecordService.Data
{
    public class SessionRecordUploadedEvent : BaseEvent<SessionRecordUploadedEventArgs>
    {
        public SessionRecordUploadedEvent(SessionRecordUploadedEventArgs payload) : base(payload)
        {
        }
    }
    /// <summary>
    /// Both values are set only by the constructor and cannot be changed afterwards.
    /// </summary>
    public class SessionRecordUploadedEventArgs : EventArgs
    {
        public SessionRecordUploadedEventArgs(string recordId, DateTimeOffset timestamp)
        {
            RecordId = recordId;
            Timestamp = timestamp;
        }

        public string RecordId { get; }

        public DateTimeOffset Timestamp { get; }
    }
}
