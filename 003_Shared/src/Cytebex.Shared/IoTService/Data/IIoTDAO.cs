using System.Collections.Generic;
using Cytebex.Core.Data;

namespace Cytebex.Shared.IoTService.Data;
/// <summary>
/// Persisted counterpart of IIoTData; both carry only Url, and copying between them is left to
/// implementers.
/// </summary>
public interface IIoTDAO : IPersistentDAO
{
    string Url { get; set; }
}

public interface IIoTData
{
    string Url { get; set; }
}

/// <summary>
/// The file name is the key throughout, and the dictionary from GetEnqueuedMessages is keyed by it,
/// so keep the name given to AddSerializedMessage in order to dequeue that message later.
/// </summary>
public interface IMessageQueueDAO : IPersistentDAO
{
    /// <summary>
    /// Dequeues (removes) the message for the given file name
    /// </summary>
    /// <param name="fileName">File name of the Enqueued message to delete</param>
    void DequeueMessage(string fileName);

    /// <summary>
    /// Retrieves any message that has been pending to be delivered
    /// </summary>
    /// <remarks>Messages older than 2 weeks are removed/purged from the message handler and are not sent</remarks>
    /// <returns>Returns a collection of serialized (string) messages</returns>
    Dictionary<string, string> GetEnqueuedMessages();

    /// <summary>
    /// Enqueues the serialized message to be persisted
    /// </summary>
    /// <param name="fileName">File name to save the message as</param>
    /// <param name="message">Serialized message as JSON string</param>
    void AddSerializedMessage(string fileName, string message);
}
