using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cytebex.Shared.Data;

namespace Cytebex.Shared.IoTService.Data;

/// <summary>
///   Data Access Object (DAO) holding the IoT hub messages queued until the app's azure id is known.
/// </summary>
/// <remarks>
///   The messages are persisted across app sessions, by file name; a file name starts with the unix milliseconds of its message.
/// </remarks>
public class MessageQueueDAO : Properties<Dictionary<string, string>>, IMessageQueueDAO
{
    private static readonly TimeSpan MaxMessageAge = TimeSpan.FromDays(14);

    /// <inheritdoc />
    public override string Key => "MessageQueueData";

    /// <inheritdoc />
    public void DequeueMessage(string fileName)
    {
        lock (this) NewObject.Remove(fileName);
    }

    /// <inheritdoc />
    public Dictionary<string, string> GetEnqueuedMessages()
    {
        lock (this)
        {
            var oldest = DateTimeOffset.UtcNow.Subtract(MaxMessageAge).ToUnixTimeMilliseconds();
            foreach (var fileName in NewObject.Keys.Where(fileName => long.TryParse(fileName.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var time) && time < oldest).ToList())
            {
                NewObject.Remove(fileName);
            }

            return new Dictionary<string, string>(NewObject);
        }
    }

    /// <inheritdoc />
    public void AddSerializedMessage(string fileName, string message)
    {
        lock (this) NewObject[fileName] = message;
    }
}
