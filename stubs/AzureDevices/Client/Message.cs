// Stand-in for the Azure IoT device SDK (Microsoft.Azure.Devices.Client) over an in-memory IoT hub and DPS:
// the message a device sends to the hub or receives from it.
using Microsoft.Azure.Devices.Client.Simulation;

namespace Microsoft.Azure.Devices.Client;

/// <summary>A device-to-cloud or cloud-to-device message: a body, read once, and application properties.</summary>
public sealed class Message : IDisposable
{
    private readonly byte[] body;
    private int bodyRead;
    private bool disposed;

    public Message(byte[] byteArray)
    {
        this.body = byteArray ?? throw new ArgumentNullException(nameof(byteArray));
    }

    internal Message(CloudToDeviceMessage received)
        : this(received.Body.ToArray())
    {
        this.Received = received;
        foreach (KeyValuePair<string, string> property in received.Properties)
        {
            this.Properties[property.Key] = property.Value;
        }
    }

    public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

    public string ContentType { get; set; }

    public string ContentEncoding { get; set; }

    /// <summary>The hub's record of a cloud-to-device message, for CompleteAsync/RejectAsync.</summary>
    internal CloudToDeviceMessage Received { get; }

    internal byte[] Body => this.body;

    /// <summary>The body; as in the SDK it can be read only once.</summary>
    public byte[] GetBytes()
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);
        if (Interlocked.Exchange(ref this.bodyRead, 1) == 1)
        {
            throw new InvalidOperationException("The message body cannot be read multiple times.");
        }

        return this.body.ToArray();
    }

    public void Dispose() => this.disposed = true;
}
